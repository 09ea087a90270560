namespace Jaltavan.WLEWebApp {

	public partial class ReportChartControl {
		protected global::System.Web.UI.WebControls.Panel titlePanel;
		protected global::System.Web.UI.WebControls.Label titleLabel;
		protected global::System.Web.UI.DataVisualization.Charting.Chart chart;
		protected global::System.Web.UI.WebControls.Panel infoPanel;
		protected global::System.Web.UI.WebControls.Label infoLabel;
	}
}
