/*
 * Exposes one script-callable web method, with session state enabled, that asks WLEReporter to
 * cancel reports for the caller's session ID; any exception it throws is swallowed.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.Services;
using Jaltavan.WebLogExpert;

namespace Jaltavan.WLEWebApp {
	[WebService(Namespace = "http://reportservice.example/")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[System.Web.Script.Services.ScriptService]
	[System.ComponentModel.ToolboxItem(false)]
	public class ReportWebService : System.Web.Services.WebService {

		[WebMethod(true)]
		public void	CancelReports ()
		{
			try {
				WLEReporter.CancelReports (HttpContext.Current.Session.SessionID);
			} catch (Exception) { 
			}
		}
	}
}
