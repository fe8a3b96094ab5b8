/*
 * Acts as the landing page for alias host names. It takes the host the request came in on, drops
 * the configured domain suffix, looks that name up in the Redirects table and redirects to the
 * stored url after CleanUrl trims it. A request for localhost returns early and just renders the
 * page.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;

namespace QUAMEDOR.Redirects
{
    public partial class _Default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string SiteName = GetSiteName();

            if (SiteName == "localhost") return;

	    // Get alias url
        string sql = "SELECT url FROM Redirects WHERE name = @name";

        SqlConnection SqlConn = new SqlConnection(ConfigurationManager.ConnectionStrings["sqlConn"].ConnectionString);

        try
        {
            using (SqlCommand SqlComm = new SqlCommand())
            {
                SqlComm.Connection = SqlConn;
                SqlComm.CommandText = sql;
                SqlComm.Parameters.AddWithValue("@name", SiteName);

                SqlConn.Open();

                // The first query only checks for a match. The connection is then closed and
                // reopened so that ExecuteScalar can rerun the same command and take the url from
                // the first column of the first row.
                if(SqlComm.ExecuteReader().HasRows)
                {
                    SqlConn.Close();//doesn't like we opened and closed here...

                    SqlConn.Open();
                    
                    //save the url for the redirect and redirect then close out...
                    string _Url = CleanUrl(SqlComm.ExecuteScalar().ToString());

                    SqlConn.Close();
                    
                    if(Request.QueryString["aspxerrorpath"] != null && Request.QueryString["aspxerrorpath"].StartsWith("/"))
                        Response.Redirect(_Url + Request.QueryString["aspxerrorpath"], false);
                    else
                        Response.Redirect(_Url, false);
                    
                }else
                {
                    SqlConn.Close();

                    Response.Write("The redirect for " + HttpUtility.HtmlEncode(SiteName) + " does not exist in the database.");
                }
            } 
        }
        catch (SqlException)
        {
            
            // Database errors are reported as a missing redirect, while other errors print their
            // HTML-encoded message.
            Response.Write("The redirect for " + HttpUtility.HtmlEncode(SiteName) + " does not exist in the database.");
        }
        catch (Exception error)
        {
            Response.Write("<b><font color='red'>Error: " + HttpUtility.HtmlEncode(error.Message) + "</font></b><br /><br />");
        }
        finally
        {
            SqlConn.Close();
        }
    }


    /// <summary>
    /// Gets the sub domain for the server
    /// </summary>
    protected string GetSiteName()
    {
        // SERVER_NAME is the host name of the request, and the Domain suffix is cut from it at its
        // first occurrence.
        string SiteName = Request.ServerVariables["SERVER_NAME"];

        if (SiteName.Contains("." + ConfigurationManager.AppSettings["Domain"]))
        {
            SiteName = SiteName.Substring(0, SiteName.IndexOf("." + ConfigurationManager.AppSettings["Domain"]));
        }
        return SiteName;
    }


    /// <summary>
    /// Clean the URL so we are not storing / default.aspx or then / at the end.
    /// </summary>
    protected string CleanUrl(string URL)
    {
        string ReturnUrl = URL;

        if (URL.ToLower().Contains("/default.aspx"))
        {
            ReturnUrl = URL.Substring(0, URL.ToLower().IndexOf("/default.aspx"));
        }

        // Starting the search at the last index finds "/" only when it is the final character.
        if (URL.IndexOf(@"/", (URL.Length) - 1) > -1)
        {
            ReturnUrl = URL.Substring(0, URL.LastIndexOf(@"/"));
        }

        return ReturnUrl;
    }
    }
}
