/*
 * Master page that titles the page and header from a title set by content pages, and shows the
 * user header, user name and logout link only to authenticated users. Page_Init refreshes
 * translations before Page_Load reads any translated string. Logging out ends the
 * forms-authentication session and redirects to the login page.
 */
using System;
using System.Web;
using System.Web.Security;
using Jaltavan.WebLogExpert;

namespace Jaltavan.WLEWebApp
{
	public partial class MainWebForm : System.Web.UI.MasterPage
	{
		public string Title { set { m_Title = value; } }
		protected string m_Title = "";

		protected void Page_Init(object sender, EventArgs e)
		{
			WLEReporter.UpdateTranslation();
		}

		protected void Page_Load(object sender, EventArgs e)
		{
			// A blank or whitespace title leaves just the product name as the browser title.
			if (!string.IsNullOrWhiteSpace(m_Title)) Page.Title = m_Title + " - WebLog Expert";
			else Page.Title = "WebLog Expert";
			titleLabel.Text = Server.HtmlEncode(m_Title);

			if (HttpContext.Current.User.Identity.IsAuthenticated)
			{
				homeHyperLink.Text = WLEReporter.TranslateString(homeHyperLink.Text);
				userNameLabel.Text = WLEReporter.TranslateString("User") + ": " + HttpContext.Current.User.Identity.Name;
				logoutLinkButton.Text = WLEReporter.TranslateString(logoutLinkButton.Text);
				headerLinePanel.Visible = true;
				userPanel.Visible = true;
				// Logout is offered only in Form mode, matching the handler below, which signs out
				// of forms authentication.
				userLogoutPanel.Visible = WLEReporter.GetAuthenticationMode(HttpContext.Current.User) == WLEReporter.ServerAuthenticationMode.Form;
				mainContentDiv.Style["padding-top"] = "78px";
			}
			else
			{
				headerLinePanel.Visible = false;
				userPanel.Visible = false;
				userLogoutPanel.Visible = false;
				mainContentDiv.Style["padding-top"] = "56px";
			}
		}

		protected void logoutLinkButton_Click(object sender, EventArgs e)
		{
			FormsAuthentication.SignOut();
			FormsAuthentication.RedirectToLoginPage();
		}
	}
}
