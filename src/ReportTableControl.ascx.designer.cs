namespace Jaltavan.WLEWebApp
{
	public partial class ReportTableControl
	{
		protected global::System.Web.UI.WebControls.Panel titlePanel;
		protected global::System.Web.UI.WebControls.Label titleLabel;
		protected global::System.Web.UI.UpdatePanel tableUpdatePanel;
		protected global::System.Web.UI.WebControls.Table table;
		protected global::System.Web.UI.WebControls.Panel infoPanel;
		protected global::System.Web.UI.WebControls.Label infoLabel;
	}
}
