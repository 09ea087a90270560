/*
 * Handles the forms login page: translates its labels, sends users already signed in through
 * Windows authentication to the site root, and checks entered credentials with the engine. A
 * successful check issues an encrypted forms authentication cookie and redirects to the requested
 * page. A first request may carry the user name in the query string and the password in posted
 * form data, and then the login is attempted at once.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Jaltavan.WebLogExpert;

namespace Jaltavan.WLEWebApp
{
//-----------------------------------------------------------------------------
public class LoginWebForm : System.Web.UI.Page
{
    protected Label userNameLabel;
    protected TextBox userNameEdit;
    protected Label passwordLabel;
    protected TextBox passwordEdit;
    protected CheckBox rememberCheck;
    protected Button LoginButton;
    protected HtmlTableRow messageRow;
    protected Label messageLabel;

//-----------------------------------------------------------------------------
    public new MainWebForm Master 
    {
        get { return (MainWebForm)base.Master; }
    }
//-----------------------------------------------------------------------------
    protected void Page_Load(object sender, EventArgs e)
    {
        Master.Title = WLEReporter.TranslateString("Login");
        userNameLabel.Text = WLEReporter.TranslateString("User name") + ":";
        passwordLabel.Text = WLEReporter.TranslateString("Password") + ":";
        rememberCheck.Text = WLEReporter.TranslateString(rememberCheck.Text);
        LoginButton.Text = WLEReporter.TranslateString(LoginButton.Text);

        // redirect to home if loged in already
        if (HttpContext.Current.User.Identity.IsAuthenticated &&
            WLEReporter.GetAuthenticationMode(HttpContext.Current.User) == WLEReporter.ServerAuthenticationMode.Windows)
        {
            // With false the response is not ended, so the return is what skips the rest of
            // Page_Load.
            Response.Redirect("/", false);
            return;
        }

        // Pre-filling runs only on a first request with a non-blank username; stayloggedin of 1 or
        // 0 sets the checkbox, and any other value keeps its markup default.
        if (!IsPostBack && !string.IsNullOrWhiteSpace(Request.QueryString["username"]))
        {
            userNameEdit.Text = Request.QueryString["username"];
            if (Request.QueryString["stayloggedin"] == "1")
                rememberCheck.Checked = true;
            if (Request.QueryString["stayloggedin"] == "0")
                rememberCheck.Checked = false;

            if (!String.IsNullOrWhiteSpace(Request.Form["password"]))
            {
                passwordEdit.Text = Request.Form["password"];
                // Calling the handler directly runs the same validation and sign-in path as the
                // button; sender and arguments are not used there.
                LoginButton_Click(null, null);
            }
        }
    }
//-----------------------------------------------------------------------------
    protected void LoginButton_Click(Object sender, EventArgs e)
    {
        Page.Validate();
        if (!Page.IsValid)
            return;
        
        // A user name of only spaces counts as empty, while a password is rejected only when it is
        // empty.
        if (string.IsNullOrWhiteSpace(userNameEdit.Text) || String.IsNullOrEmpty(passwordEdit.Text))
        {
            messageLabel.Text = WLEReporter.TranslateString("Enter user name and password");
            messageRow.Visible = true;
            passwordEdit.Text = "";
            return;
        }

        // Only the user name is trimmed; the password is checked exactly as entered.
        string stUserName = userNameEdit.Text.Trim();
        if (WLEReporter.ValidateUser(stUserName, passwordEdit.Text, WLEReporter.ServerAuthenticationMode.Form))
        {
            // The ticket is valid for 30 days and is persistent only when the remember box is
            // ticked.
            FormsAuthenticationTicket FormsAuthTicket = new FormsAuthenticationTicket(1, stUserName,
                                            DateTime.Now, DateTime.Now.AddDays(30), rememberCheck.Checked, string.Empty);
            string stEncryptedString = FormsAuthentication.Encrypt(FormsAuthTicket);
            HttpCookie AuthFormCookie = new HttpCookie(FormsAuthentication.FormsCookieName, stEncryptedString);
            AuthFormCookie.HttpOnly = true;
            // Without Expires the cookie lasts only for the browser session, even though the
            // ticket inside runs for 30 days.
            if (FormsAuthTicket.IsPersistent)
                AuthFormCookie.Expires = FormsAuthTicket.Expiration;
            Response.Cookies.Add(AuthFormCookie);
            // GetRedirectUrl gives the page that sent the user to login, or the default URL when
            // there is none.
            Response.Redirect(FormsAuthentication.GetRedirectUrl(stUserName, rememberCheck.Checked));
            return;
        }
        // The password box is cleared after a failed attempt, as it is for empty input above.
        messageLabel.Text = WLEReporter.TranslateString("Invalid user name or password");
        messageRow.Visible = true;
        passwordEdit.Text = "";
    }
}
}
