/*
 * On each forms authentication event, checks that the user named in the forms cookie still exists
 * for form-based login, and signs out and redirects to the login page if not. The other
 * application and session handlers are empty.
 */
using System;
using System.Web;
using System.Web.Security;

using Jaltavan.WebLogExpert;

namespace Jaltavan.WLEWebApp {
	public class Global : System.Web.HttpApplication {
		public void FormsAuthentication_OnAuthenticate (Object sender, FormsAuthenticationEventArgs args)
		{
			if (FormsAuthentication.CookiesSupported && Request.Cookies [FormsAuthentication.FormsCookieName] != null) {
				try {
					// Any exception while decrypting the cookie or looking up the user is
					// swallowed, so the request then goes on unchanged.
					FormsAuthenticationTicket decryptedTicket = FormsAuthentication.Decrypt (Request.Cookies [FormsAuthentication.FormsCookieName].Value);
					if (!WLEReporter.UserExists (decryptedTicket.Name, WLEReporter.ServerAuthenticationMode.Form, true)) {
						FormsAuthentication.SignOut ();
						FormsAuthentication.RedirectToLoginPage ();
					}
				}
				catch {
				}
			}
		}

		protected void Application_Start (Object sender, EventArgs e)
		{
		}

		protected void Session_Start (Object sender, EventArgs e)
		{
		}

		protected void Application_BeginRequest (Object sender, EventArgs e)
		{
		}

		protected void Application_AuthenticateRequest (Object sender, EventArgs e)
		{
		}

		protected void Application_Error (Object sender, EventArgs e)
		{
		}

		protected void Session_End (Object sender, EventArgs e)
		{
		}

		protected void Application_End (Object sender, EventArgs e)
		{
		}
	}
}
