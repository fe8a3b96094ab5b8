/*
 * Backs an admin page that adds and edits rows in the Redirects table, each mapping an alias name
 * to a target url with a requestor, an active flag and a creation date. btnSubmit_Click handles
 * inserts: CleanSiteName strips the configured domain suffix, and the name is refused if
 * SiteNameExists finds it. Editing takes two postbacks. btnSearch_Click loads a record by name
 * into the search fields and keeps its id in hidId. btnUpdate_Click then writes the fields back
 * for that id, first using the id-aware SiteNameExists overload so a record may keep its own name.
 * Each handler opens its own connection from the sqlConn connection string and reports problems
 * through an error label.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Data;

namespace QUAMEDOR.Redirects
{
    public partial class Admin : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            
        }


        /// <summary>
        /// Insert a new redirect
        /// </summary>
        protected void btnSubmit_Click(object sender, EventArgs e)
        {
            // The alias is stored without the configured domain suffix, so a name of "wiki."
            // followed by the Domain setting is saved and checked as just "wiki".
            string SiteName = CleanSiteName(txtName.Text.Trim());
            
            // validate
            if (txtName.Text == "" || txtUrl.Text == "" || txtRequestor.Text == "")
            {
                lblError.Text = "Make sure to fill in all fields.";
                lblError.Visible = true;
                return;
            }

            // check for exists
            if (SiteNameExists(SiteName))
            {
                lblError.Text = "This alias name already exists in the database.";
                lblError.Visible = true;
                return;
            }

            // Label text persists in view state, so a message from an earlier failed postback is
            // hidden here.
            lblError.Text = "";
            lblError.Visible = false;

            SqlConnection SqlConn = new SqlConnection(ConfigurationManager.ConnectionStrings["sqlConn"].ConnectionString);

            // The values go in as parameters. active is stored as the text of bool.ToString(),
            // "True" or "False", and created is stored as the server's short date text in the
            // current culture.
            string sql = "INSERT INTO Redirects (name, url, requestorLogin, active, created) VALUES (@name, @url, @requestorLogin, @active, @created)";

            try
            {
                using (SqlCommand SqlComm = new SqlCommand())
                {
                    SqlComm.Connection = SqlConn;
                    SqlComm.CommandText = sql;
                    SqlComm.Parameters.AddWithValue("@name", SiteName);
                    SqlComm.Parameters.AddWithValue("@url", txtUrl.Text.Trim());
                    SqlComm.Parameters.AddWithValue("@requestorLogin", txtRequestor.Text.Trim());
                    SqlComm.Parameters.AddWithValue("@active", chkActive.Checked.ToString());
                    SqlComm.Parameters.AddWithValue("@created", DateTime.Now.ToShortDateString());

                    SqlConn.Open();
                    int RecordsAffected = SqlComm.ExecuteNonQuery();
                    SqlConn.Close();

                    // On success the page redirects back to the admin page, which then loads with
                    // empty fields. If zero rows are affected, the count is shown instead.
                    if (RecordsAffected > 0)
                        Response.Redirect("/admin.aspx");
                    else
                    {
                        lblError.Text = "There was an error. Records affected from insert: " + RecordsAffected.ToString();
                        lblError.Visible = true;
                    }
                }
            }
            catch (Exception error)
            {
                lblError.Text = error.Message;
                lblError.Visible = true;
            }
            finally
            {
                SqlConn.Close();
            }
        }


        /// <summary>
        /// Check if the redirect exists
        /// </summary>
        private bool SiteNameExists(string SiteName)
        {
            

            // This overload is used for inserts. It returns true when any row has exactly this
            // name, and it learns this from the reader's HasRows without reading a row.
            SqlConnection SqlConn = new SqlConnection(ConfigurationManager.ConnectionStrings["sqlConn"].ConnectionString);

            string sql = "SELECT name FROM Redirects WHERE name = @name";

            using (SqlCommand SqlComm = new SqlCommand())
            {
                SqlComm.Connection = SqlConn;
                SqlComm.CommandText = sql;
                SqlComm.Parameters.AddWithValue("@name", SiteName);

                SqlConn.Open();

                bool HasRows = SqlComm.ExecuteReader().HasRows;

                SqlConn.Close();

                return HasRows;
            }
        }


        /// <summary>
        /// Make sure no alias exists based on the name - return true if yes or false if no.
        /// </summary>
        private bool SiteNameExists(string SiteName, string AliasId)
        {
            // This overload is used for updates. A row with this name counts as a conflict only
            // when its id differs from AliasId. With several matching rows the flag is overwritten
            // on each pass, so the last row read decides. No rows leaves it false.
            bool IsFound = false;


            SqlConnection SqlConn = new SqlConnection(ConfigurationManager.ConnectionStrings["sqlConn"].ConnectionString);

            string sql = "SELECT id, name FROM Redirects WHERE name = @name";

            using (SqlCommand SqlComm = new SqlCommand())
            {
                SqlComm.Connection = SqlConn;
                SqlComm.CommandText = sql;
                SqlComm.Parameters.AddWithValue("@name", SiteName);

                SqlConn.Open();

                SqlDataReader SqlDataRdr = SqlComm.ExecuteReader();

                while (SqlDataRdr.Read())
                {
                    if (SqlDataRdr.HasRows)
                    {
                        // Column 0 is the id, formatted as text to compare with the hidden-field
                        // value. For example, AliasId "7" against a row with id 7 gives false, and
                        // against a row with id 9 gives true.
                        if (!SqlDataRdr.IsDBNull(0))
                        {
                            //ok we have the name already in the database so check to see if it is the same in the database or a different one here
                            if (string.Format("{0}", SqlDataRdr[0]) == AliasId)
                                IsFound = false;
                            else
                                IsFound = true;
                        }
                        else
                            IsFound = false;

                    }
                    else
                        IsFound = false; //No rows so return false and don't worry about all the other vars before
                }

                SqlConn.Close();

                return IsFound;
            }
        }


        /// <summary>
        /// Get rid of the ".domain.com" so database only has server for alias name
        /// </summary>
        private string CleanSiteName(string SiteName)
        {
            // The name is cut at the first occurrence of "." plus the Domain app setting, keeping
            // only what comes before it. A name without that text is returned unchanged.
            if (SiteName.Contains("." + ConfigurationManager.AppSettings["Domain"]))
            {
                return SiteName.Substring(0, SiteName.IndexOf("." + ConfigurationManager.AppSettings["Domain"]));
            }
            return SiteName;
        }


        /// <summary>
        /// Search for an alias based on name
        /// </summary>
        protected void btnSearch_Click(object sender, EventArgs e)
        {
            // The update button is hidden here so that it shows only once a record has loaded.
            lblError_search.Text = "";
            lblError_search.Visible = false;
            btnUpdate.Visible = false;

            SqlConnection SqlConn = new SqlConnection(ConfigurationManager.ConnectionStrings["sqlConn"].ConnectionString);

            string sql = "SELECT id, url, requestorLogin, active FROM Redirects WHERE name = @name";

            try
            {
                using (SqlCommand SqlComm = new SqlCommand())
                {
                    SqlComm.Connection = SqlConn;
                    SqlComm.CommandText = sql;
                    // The search name is trimmed but not passed through CleanSiteName, so it must
                    // match the stored short alias.
                    SqlComm.Parameters.AddWithValue("@name", txtName_search.Text.Trim());

                    SqlConn.Open();

                    SqlDataReader SqlDataRdr = SqlComm.ExecuteReader();

                    // When nothing matches, a message is shown and the search fields keep their
                    // previous values.
                    if (!SqlDataRdr.HasRows)
                    {
                        lblError_search.Text = "The alias was not found.";
                        lblError_search.Visible = true;
                    }

                    // Each matching row overwrites the fields, so with several matches the last
                    // row is the one shown. hidId keeps that row's id for btnUpdate_Click.
                    while (SqlDataRdr.Read())
                    {
                        if (!SqlDataRdr.IsDBNull(0))
                        {
                            hidId.Value = string.Format("{0}", SqlDataRdr[0]);
                            if (!SqlDataRdr.IsDBNull(1))
                                txtUrl_search.Text = string.Format("{0}", SqlDataRdr[1]);
                            if (!SqlDataRdr.IsDBNull(2))
                                txtRequestor_search.Text = string.Format("{0}", SqlDataRdr[2]);
                            if (!SqlDataRdr.IsDBNull(3))
                            {
                                // active is read back as text and compared in lower case with
                                // "true", which matches the bool.ToString() value written on
                                // insert and update.
                                if (string.Format("{0}", SqlDataRdr[3]).ToLower() == "true")
                                    chkActive_search.Checked = true;
                                else
                                    chkActive_search.Checked = false;
                            }

                            btnUpdate.Visible = true;
                        }
                        else
                        {
                            lblError_search.Text = "There was a problem and the alias you search for could not be retrieved properly.";
                            lblError_search.Visible = true;
                        }
                        
                    }

                    
                    SqlConn.Close();
                        
                }
            }
            catch (Exception error)
            {
                lblError_search.Text = error.Message;
                lblError_search.Visible = true;
            }
            finally
            {
                SqlConn.Close();
            }
        }


        /// <summary>
        /// Update the data record with the changes made
        /// </summary>
        protected void btnUpdate_Click(object sender, EventArgs e)
        {
            lblError_search.Text = "";
            lblError_search.Visible = false;

            // This is the same check as on insert: the raw text of all three search fields must be
            // non-empty.
            if (txtName_search.Text == "" || txtUrl_search.Text == "" || txtRequestor_search.Text == "")
            {
                lblError_search.Text = "Make sure to fill in all fields.";
                lblError_search.Visible = true;
                return;
            }

            // The id from the last search is passed in, so the record's own row does not count as
            // a duplicate.
            if (!SiteNameExists(CleanSiteName(txtName_search.Text.Trim()), hidId.Value))
            {

                SqlConnection SqlConn = new SqlConnection(ConfigurationManager.ConnectionStrings["sqlConn"].ConnectionString);

                // The stored name is cleaned again here, and the row to change is chosen by the id
                // kept in hidId.
                string sql = "UPDATE Redirects SET name = @name, url = @url, requestorLogin = @requestorLogin, active = @active WHERE id = @id";

                try
                {
                    using (SqlCommand SqlComm = new SqlCommand())
                    {
                        SqlComm.Connection = SqlConn;
                        SqlComm.CommandText = sql;
                        SqlComm.Parameters.AddWithValue("@name", CleanSiteName(txtName_search.Text.Trim()));
                        SqlComm.Parameters.AddWithValue("@url", txtUrl_search.Text.Trim());
                        SqlComm.Parameters.AddWithValue("@requestorLogin", txtRequestor_search.Text.Trim());
                        SqlComm.Parameters.AddWithValue("@active", chkActive_search.Checked.ToString());
                        SqlComm.Parameters.AddWithValue("@id", hidId.Value);

                        SqlConn.Open();
                        int RecordsAffected = SqlComm.ExecuteNonQuery();
                        SqlConn.Close();

                        if (RecordsAffected > 0)
                            Response.Redirect("/admin.aspx");
                        else
                        {
                            lblError.Text = "There was an error. Records affected from insert: " + RecordsAffected.ToString();
                            lblError.Visible = true;
                        }
                    }
                }
                catch (Exception error)
                {
                    lblError_search.Text = error.Message;
                    lblError_search.Visible = true;
                }
            }
            else
            {
                // This message is shown when another record, with a different id, already has the
                // cleaned name.
                lblError_search.Text = "This alias name already exists in the database.";
                lblError_search.Visible = true;
            }

        }
    }
}
