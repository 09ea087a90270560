namespace Jaltavan.WLEWebApp {

	public partial class ReportDashboardControl {
		protected global::System.Web.UI.WebControls.Table dashboardTable;
	}
}
