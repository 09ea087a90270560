/*
 * Lays out report controls in a two-column table, filling each row left to right before starting a
 * new one. Each AddControl call wraps the given control in its own inner table: either a framed
 * box with a title row and a "view full report" link row, or, for a report table that has data, a
 * plain box that hands the link to the table itself. The title and the link's target are read from
 * whichever of the four known report control types is passed in.
 */
namespace Jaltavan.WLEWebApp {
	using System;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Drawing;
	using Jaltavan.WebLogExpert;

	public partial class ReportDashboardControl : System.Web.UI.UserControl {
		/// <summary>
		/// Indexes of the last row and cell filled; both are -1 before the first AddControl call.
		/// </summary>
		protected int m_RowIndex = -1;
		protected int m_ColumnIndex = -1;

		public void AddControl (Control control, string sectionTitle)
		{
			// A new row of two top-aligned cells starts on the first call and whenever the right
			// cell was just filled; only the first row sets 50% widths. Trace: calls 1, 2 and 3
			// fill row 0 cell 0, row 0 cell 1, then row 1 cell 0.
			if (m_RowIndex == -1 || m_ColumnIndex == 1) {
				TableRow row = new TableRow ();
				for (int i = 0; i < 2; i++) {
					TableCell cell = new TableCell ();
					if (m_RowIndex == -1) {
						cell.Width = Unit.Percentage (50);
					}
					cell.Style.Add ("vertical-align", "top");

					row.Cells.Add (cell);
				}
				m_RowIndex++;
				dashboardTable.Rows.Add (row);
			}
			m_ColumnIndex = (m_ColumnIndex + 1) % 2;

			TableCell containerCell = dashboardTable.Rows [m_RowIndex].Cells [m_ColumnIndex];

			// Framed mode applies to every control except a ReportTableControl whose Empty is
			// false.
			bool tableMode = control is ReportTableControl ? ((ReportTableControl) control).Empty : true;

			Table containerTable = new Table ();
			if (tableMode) {
				containerTable.BorderWidth = 1;
				containerTable.BorderColor = Color.FromArgb (0x555555);
				containerTable.EnableViewState = false;
				containerTable.CellSpacing = 0;
				containerTable.CellPadding = 2;
				containerTable.Width = Unit.Percentage (100);
				containerTable.GridLines = GridLines.Both;

				containerTable.Attributes.Add ("bordercolor", "#555555");

				TableRow row = new TableRow ();
				containerTable.Rows.Add (row);

				row.CssClass = "DashboardItemTitleCell";

				TableCell cell = new TableCell ();

				Label label = new Label ();

				string titleText = "";
				if (control is ReportChartControl) {
					titleText = ((ReportChartControl) control).Title;
				}
				if (control is ReportFlashChartControl) {
					titleText = ((ReportFlashChartControl) control).Title;
				}
				if (control is ReportHTML5ChartControl) {
					titleText = ((ReportHTML5ChartControl) control).Title;
				}
				if (control is ReportTableControl) {
					titleText = ((ReportTableControl) control).Title;
				}

				// Generic titles starting with "Top " or "Most " are replaced by the section title
				// when that is not blank.
				if (!String.IsNullOrWhiteSpace (sectionTitle)) {
					if (titleText.StartsWith ("Top ") || titleText.StartsWith ("Most ")) {
						titleText = sectionTitle;
					}
				}

				label.Text = Server.HtmlEncode (titleText);
				label.CssClass = "DashboardItemTitle";
				cell.Controls.Add (label);

				row.Cells.Add (cell);

			} else {
				containerTable.BorderWidth = 0;
				containerTable.EnableViewState = false;
				containerTable.CellSpacing = 0;
				containerTable.CellPadding = 0;
				containerTable.Width = Unit.Percentage (100);
				containerTable.GridLines = GridLines.None;
			}

			TableRow row1 = new TableRow ();
			containerTable.Rows.Add (row1);

			TableCell cell1 = new TableCell ();
			cell1.Controls.Add (control);

			row1.Cells.Add (cell1);

			HyperLink link = new HyperLink ();
			link.NavigateUrl = "#";
			link.Text = WLEReporter.TranslateString ("view full report");
			link.CssClass = "DashboardItemLink";

			string uid = null;
			if (control is ReportChartControl) {
				uid = ((ReportChartControl) control).UID;
			}
			if (control is ReportFlashChartControl) {
				uid = ((ReportFlashChartControl) control).UID;
			}
			if (control is ReportHTML5ChartControl) {
				uid = ((ReportHTML5ChartControl) control).UID;
			}
			if (control is ReportTableControl) {
				uid = ((ReportTableControl) control).UID;
			}

			// Clicking selects the tree node whose data is the control's UID; backslashes are
			// doubled so they survive inside the JavaScript string literal, and returning false
			// stops the "#" navigation. Without a UID the link gets no click handler.
			if (uid != null) {
				link.Attributes.Add ("onclick", "MyTreeView_SelectNodeByData(\"mainContentPlaceHolder_contentsTreeView\",\"" + uid.Replace ("\\", "\\\\") + "\", true); return false;");
			}

			// The link row is added only in framed mode; otherwise a report table with data
			// receives the link through DashboardItemLink and places it itself.
			if (tableMode) {
				row1 = new TableRow ();
				containerTable.Rows.Add (row1);

				row1.CssClass = "DashboardItemLinkCell";

				cell1 = new TableCell ();
				cell1.Controls.Add (link);

				row1.Cells.Add (cell1);
			} else if (control is ReportTableControl) {
				((ReportTableControl) control).DashboardItemLink = link;
			}

			containerCell.Controls.Add (containerTable);
		}

		protected void Page_Load (Object sender, EventArgs e)
		{
		}
	}
}
