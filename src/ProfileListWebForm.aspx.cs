/*
 * Shows the profile list page: each load translates the title and both column headers, fetches
 * profiles from WLESession, binds them to the grid and decides whether to show the full-page
 * error. Binding fires profileGridView_RowDataBound once per row, which translates each row's
 * ReportLink text.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using Jaltavan.WebLogExpert;


namespace Jaltavan.WLEWebApp
{
    public class ProfileListWebForm : System.Web.UI.Page
    {
        protected System.Web.UI.WebControls.Panel fullErrorPanel;
        protected System.Web.UI.WebControls.Label fullErrorLabel;
        protected System.Web.UI.WebControls.GridView profileGridView;

        protected void Page_Load(object sender, EventArgs e)
        {
            Master.Title = WLEReporter.TranslateString ("Profiles");

            profileGridView.Columns [0].HeaderText = WLEReporter.TranslateString (profileGridView.Columns [0].HeaderText);
            profileGridView.Columns [1].HeaderText = WLEReporter.TranslateString (profileGridView.Columns [1].HeaderText);
            
            profileGridView.Attributes.Add ("bordercolor", "#555555");

            // For Opera, borders are removed from both the header and item cells of the two
            // columns.
            if (Utils.IsOpera ()) {
                profileGridView.Columns[0].HeaderStyle.BorderStyle = System.Web.UI.WebControls.BorderStyle.None;            
                profileGridView.Columns[0].ItemStyle.BorderStyle = System.Web.UI.WebControls.BorderStyle.None;
                profileGridView.Columns [1].HeaderStyle.BorderStyle = System.Web.UI.WebControls.BorderStyle.None;
                profileGridView.Columns [1].ItemStyle.BorderStyle = System.Web.UI.WebControls.BorderStyle.None;
            }
            
            // The list is fetched and bound on every load, postbacks included.
            List <WLESession.ProfileListItem> list = WLESession.GetProfileList (true);        
            profileGridView.DataSource = list;         
            profileGridView.DataBind ();        
            
            // All three conditions must hold: for example, a Windows user who is registered but
            // has no profiles gets an empty grid and no error panel.
            if (list.Count == 0 && 
                WLEReporter.GetAuthenticationMode (HttpContext.Current.User) == WLEReporter.ServerAuthenticationMode.Windows &&  
                !WLEReporter.UserExists (HttpContext.Current.User.Identity.Name, WLEReporter.GetAuthenticationMode (HttpContext.Current.User), false)) {
                
                fullErrorPanel.Visible = true;  
                string text = WLEReporter.TranslateName ("errWinUserNotAuthorized", "The current user doesn't have access to the program reports.");            
                // The translated message is HTML-encoded before going into the label.
                fullErrorLabel.Text = Server.HtmlEncode (text);
            } else {
                fullErrorPanel.Visible = false;
            }
        }
            
            
        /// <summary>
        /// Hides the base Master property; the cast throws if the page's master is not a
        /// MainWebForm.
        /// </summary>
        public MainWebForm Master {
            get { return (MainWebForm) base.Master; }
        }

        protected void profileGridView_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            // Header and footer rows have no ReportLink, so FindControl gives null and they are
            // skipped.
            HyperLink link = e.Row.FindControl ("ReportLink") as HyperLink;
            
            if (link != null) {
                link.Text = WLEReporter.TranslateString (link.Text);
            }
        }
    }
}
