namespace QUAMEDOR.Redirects
{
    public partial class Admin
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Panel pnlAdmin;
        protected global::System.Web.UI.WebControls.TextBox txtName;
        protected global::System.Web.UI.WebControls.TextBox txtUrl;
        protected global::System.Web.UI.WebControls.TextBox txtRequestor;
        protected global::System.Web.UI.WebControls.CheckBox chkActive;
        protected global::System.Web.UI.WebControls.Button btnSubmit;
        protected global::System.Web.UI.WebControls.Label lblError;
        protected global::System.Web.UI.WebControls.TextBox txtName_search;
        protected global::System.Web.UI.WebControls.TextBox txtUrl_search;
        protected global::System.Web.UI.WebControls.TextBox txtRequestor_search;
        protected global::System.Web.UI.WebControls.CheckBox chkActive_search;
        protected global::System.Web.UI.WebControls.Button btnSearch;
        protected global::System.Web.UI.WebControls.Button btnUpdate;
        protected global::System.Web.UI.WebControls.HiddenField hidId;
        protected global::System.Web.UI.WebControls.Label lblError_search;
        protected global::System.Web.UI.WebControls.GridView gvRedirects;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlDataSource1;
    }
}
