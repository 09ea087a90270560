/*
 * Renders one report table as a user control. The caller sets Title, UID, ColumnCount, column
 * widths, chart settings and State, then feeds rows through AddRow and AddControlRow. Page_Load
 * then shows either the table or a no-data message. TextToControls turns each cell's small markup
 * into literals, links, icons and line breaks, shortening and wrapping long text as it goes. Sort,
 * paging and page-size changes post back to this control's update panel, whose ID comes from UID.
 * ShouldCreateTable compares that ID with the postback target.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text;
using Jaltavan.WebLogExpert;

namespace Jaltavan.WLEWebApp
{
	public partial class ReportTableControl : System.Web.UI.UserControl
	{
		public string Title
		{
			get { return m_Title; }
			// The label gets the HTML-encoded text, while the field keeps the raw value, which
			// Page_Load encodes again for the dashboard title row.
			set { titleLabel.Text = Server.HtmlEncode(value); m_Title = value; }
		}
		public int ColumnCount { get { return m_ColumnCount; } set { m_ColumnCount = value; } }
		public string UID
		{
			get { return m_UID; }
			// Renaming the update panel here keys ShouldCreateTable and every sort and paging
			// postback to this table, so UID must be set before those run.
			set { m_UID = value; tableUpdatePanel.ID = "tableUpdatePanel-" + Utils.StrToHTMLID(UID); }
		}
		public bool Dashboard { get { return m_Dashboard; } set { m_Dashboard = value; } }

		public int InlineChartColumn { get { return m_InlineChartColumn; } set { m_InlineChartColumn = value; } }
		public long MaxInlineChartValue { get { return m_MaxInlineChartValue; } set { m_MaxInlineChartValue = value; } }

		public WLEReporter.ReportStyle ReportStyle { get { return m_ReportStyle; } set { m_ReportStyle = value; } }

		public bool ShouldCreateTable()
		{
			string sTarget = Request.Params["__EVENTTARGET"];
			// True on a normal request, on a postback from something other than a table panel, or
			// on a postback aimed at this panel; for example, target "tableUpdatePanel-a" seen by
			// the table "tableUpdatePanel-b" returns false.
			return sTarget == null || !sTarget.StartsWith("tableUpdatePanel") || sTarget == tableUpdatePanel.ID;
		}

		public ReportStateItem State { get { return m_State; } set { m_State = value; } }

		public bool Empty { get { return m_Empty; } }

		public HyperLink DashboardItemLink { set { m_DashboardItemLink = value; } }

		public void SetColumnWidths(string value)
		{
			// Widths are tab-separated, one per column; AddRow applies only entries ending in "%",
			// so this must be called before the first non-solid AddRow.
			m_ColumnWidths = value.Split('\t');
		}

		/// <summary>
		/// The inline bar cell plus its filler cell always add up to this many pixels.
		/// </summary>
		protected const int InlineChartWidth = 200;

		protected string m_Title;
		protected int m_ColumnCount;
		protected string m_UID;
		protected bool m_Dashboard;
		/// <summary>
		/// Only compared against -1 to enable chart handling; the chart field itself is found by
		/// its marker in AddRow.
		/// </summary>
		protected int m_InlineChartColumn = - 1;
		protected long m_MaxInlineChartValue;
		protected WLEReporter.ReportStyle m_ReportStyle;
		protected ReportStateItem m_State;
		/// <summary>
		/// Stays true until a TableRow1 or TableRow2 row is added, and Page_Load then shows the
		/// no-data message instead of the table.
		/// </summary>
		protected bool m_Empty = true;
		protected HyperLink m_DashboardItemLink;
		/// <summary>
		/// Set by any solid row; AddControlRow then caps the page-size choices at 200.
		/// </summary>
		protected bool m_Grouped;

		protected bool m_ColumnWidthsApplied;
		protected string[] m_ColumnWidths;

		/// <summary>
		/// Breaks long runs of text so they can wrap in HTML. It counts characters since the last
		/// space. Past 45 (20 on the dashboard), it inserts a space after the next '/', '#', '?',
		/// '=' or '&amp;'. Past 90 (40), it inserts one unconditionally.
		/// </summary>
		protected string InsertHTMLTextSpaces(string text, bool bUrl)
		{
			StringBuilder b = new StringBuilder(text, text.Length * 2);

			int iInsertSpaceOffset = 0;
			for (int i = 0; i < b.Length; i++)
			{
				if (b[i] == ' ')
				{
					iInsertSpaceOffset = 0;
				}
				else
				{
					// The i < Length - 5 check adds no break near the end of the text. Skipping
					// the inserted space with i++ keeps it out of the count.
					if (iInsertSpaceOffset > (m_Dashboard ? 20 : 45) && "/#?=&".IndexOf(b[i]) != -1 && i < b.Length - 5)
					{
						iInsertSpaceOffset = 0;
						b.Insert(i + 1, " ");
						i++;
					}

					if (iInsertSpaceOffset > (m_Dashboard ? 40 : 90))
					{
						iInsertSpaceOffset = 0;
						b.Insert(i + 1, " ");
						i++;
					}

					iInsertSpaceOffset++;
				}
			}

			return b.ToString();
		}

		protected string TruncateText(string text, bool bUrl)
		{
			// Only dashboard text longer than 75 characters is shortened, and every shortened
			// result is exactly 75 characters long or shorter.
			if (!m_Dashboard || text.Length <= 75) return text;
			if (bUrl)
			{
				int iSlashIndex = text.IndexOf('/', text.ToLowerInvariant().StartsWith("http://") ? 7 : text.ToLowerInvariant().StartsWith("https://") ? 8 : 0);
				if (iSlashIndex == -1) return text.Substring(0, 72) + "...";
				if (iSlashIndex >= 70) return text.Substring(0, Math.Min(72, iSlashIndex + 1)) + "...";
				// This keeps everything up to the slash, then "...", then the tail. With the slash
				// at index 18, that is 19 + 3 + (75 - 18 - 4 = 53) = 75 characters.
				return text.Substring(0, iSlashIndex + 1) + "..." + text.Substring(text.Length - (75 - iSlashIndex - 4));
			}
			return text.Substring(0, 72) + "...";
		}

		protected string SimpleHtmlDecode(string st)
		{
			if (st.IndexOf('&') != -1)
			{
				st = st.Replace("&lt;", "<");
				st = st.Replace("&gt;", ">");
				st = st.Replace("&quot;", "\"");
				// Decoding &amp; last stops "&amp;lt;" from turning into "<"; it becomes "&lt;" as
				// intended.
				st = st.Replace("&amp;", "&");
			}

			return st;
		}

		/// <summary>
		/// Accepts text with no colon, and text whose first '/', '?' or '#' comes before the first
		/// colon, since that colon can't end a scheme. Otherwise the scheme must be http or https,
		/// ignoring case. For example, "a?b:c" passes, while "mailto:x" is rejected and shown as
		/// plain text.
		/// </summary>
		private static bool IsLinkUrl(string url)
		{
			string s = url.Trim();
			int iColon = s.IndexOf(':');
			if (iColon == -1) return true;
			int iDelim = s.IndexOfAny(new[] { '/', '?', '#' });
			if (iDelim != -1 && iDelim < iColon) return true;
			string sScheme = s.Substring(0, iColon);
			return string.Equals(sScheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) || string.Equals(sScheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Parses cell markup in a loop: a text run up to '&lt;', then one tag up to '&gt;'. Only
		/// "link ..." and "br" tags produce output; any other tag is dropped. An unclosed '&lt;'
		/// ends parsing, and the rest is discarded.
		/// </summary>
		protected void TextToControls(string st, ControlCollection controls)
		{
			int iPos = 0;

			while (iPos < st.Length)
			{
				int iPos2 = st.IndexOf('<', iPos);
				if (iPos2 == -1) iPos2 = st.Length;
				string sText = st.Substring(iPos, iPos2 - iPos);

				if (sText.IndexOf('&') != -1)
				{
					sText = sText.Replace("&lt;", "<");
					sText = sText.Replace("&gt;", ">");
					sText = sText.Replace("&quot;", "\"");
					// &nbsp; is held as a tab, so shortening and space insertion treat it as one
					// character that is never a break point. It becomes &nbsp; again afterwards.
					sText = sText.Replace("&nbsp;", "\t");
					sText = sText.Replace("&amp;", "&");
					sText = InsertHTMLTextSpaces(TruncateText(sText, false), false);
					sText = sText.Replace("\t", "&nbsp;");
				}
				else sText = InsertHTMLTextSpaces(TruncateText(sText, false), false);

				// HtmlEncode turns the restored &nbsp; into &amp;nbsp;, so that one sequence is
				// unescaped to keep it a real non-breaking space.
				controls.Add(new LiteralControl(Server.HtmlEncode(sText).Replace("&amp;nbsp;", "&nbsp;")));
				iPos = iPos2;

				if (iPos < st.Length)
				{
					iPos2 = st.IndexOf('>', iPos);
					if (iPos2 == -1) break;

					bool bExtraControls = false;

					// The tag text lies between the '<' and the '>', without the brackets.
					string sTag = st.Substring(iPos + 1, iPos2 - iPos - 1);
					// When Utils.IsOpera returns true, the layout table's rows and cells get an
					// inline border:none.
					string sBorderStyle = (Utils.IsOpera() ? " style=\"border:none\"" : "");

					const string scLink = "link ";
					if (sTag.StartsWith(scLink))
					{
						string sUrl = "";
						string sLinkText = "";
						string sGoalParam = "";
						string sTrackedFileParam = "";
						string sTrackedItemParam = "";
						string sTrackedVisitorParam = "";
						string sFilterParam = "";

						string scParam = "url=\"";
						int iParam = sTag.IndexOf(scParam);
						if (iParam != -1)
						{
							int iParamEnd = sTag.IndexOf('"', iParam + scParam.Length);
							// Each attribute value runs from after its opening quote to the next
							// '"', so a value can't contain a quote. Only the first match of each
							// name is read. The value is then entity-decoded.
							if (iParamEnd != -1) sUrl = SimpleHtmlDecode(sTag.Substring(iParam + scParam.Length, iParamEnd - scParam.Length - iParam));
						}

						scParam = "text=\"";
						iParam = sTag.IndexOf(scParam);
						if (iParam != -1)
						{
							int iParamEnd = sTag.IndexOf('"', iParam + scParam.Length);
							if (iParamEnd != -1) sLinkText = SimpleHtmlDecode(sTag.Substring(iParam + scParam.Length, iParamEnd - scParam.Length - iParam));
						}

						scParam = "goal=\"";
						iParam = sTag.IndexOf(scParam);
						if (iParam != -1)
						{
							int iParamEnd = sTag.IndexOf('"', iParam + scParam.Length);
							if (iParamEnd != -1) sGoalParam = SimpleHtmlDecode(sTag.Substring(iParam + scParam.Length, iParamEnd - scParam.Length - iParam));
						}

						scParam = "trackedfile=\"";
						iParam = sTag.IndexOf(scParam);
						if (iParam != -1)
						{
							int iParamEnd = sTag.IndexOf('"', iParam + scParam.Length);
							if (iParamEnd != -1) sTrackedFileParam = SimpleHtmlDecode(sTag.Substring(iParam + scParam.Length, iParamEnd - scParam.Length - iParam));
						}

						scParam = "trackeditem=\"";
						iParam = sTag.IndexOf(scParam);
						if (iParam != -1)
						{
							int iParamEnd = sTag.IndexOf('"', iParam + scParam.Length);
							if (iParamEnd != -1) sTrackedItemParam = SimpleHtmlDecode(sTag.Substring(iParam + scParam.Length, iParamEnd - scParam.Length - iParam));
						}

						scParam = "trackedvisitor=\"";
						iParam = sTag.IndexOf(scParam);
						if (iParam != -1)
						{
							int iParamEnd = sTag.IndexOf('"', iParam + scParam.Length);
							if (iParamEnd != -1) sTrackedVisitorParam = SimpleHtmlDecode(sTag.Substring(iParam + scParam.Length, iParamEnd - scParam.Length - iParam));
						}

						scParam = "filter=\"";
						iParam = sTag.IndexOf(scParam);
						if (iParam != -1)
						{
							int iParamEnd = sTag.IndexOf('"', iParam + scParam.Length);
							if (iParamEnd != -1) sFilterParam = SimpleHtmlDecode(sTag.Substring(iParam + scParam.Length, iParamEnd - scParam.Length - iParam));
						}

						// Any tracking or filter attribute wraps the output in a one-row layout
						// table. The optional filter icon, the optional details or trend icon, and
						// the link text each go in their own cell.
						if (!string.IsNullOrWhiteSpace(sTrackedFileParam) || !string.IsNullOrWhiteSpace(sGoalParam) || !string.IsNullOrWhiteSpace(sTrackedItemParam) || !string.IsNullOrWhiteSpace(sTrackedVisitorParam) || !string.IsNullOrWhiteSpace(sFilterParam))
						{
							HyperLink imageLink = new HyperLink();
							imageLink.NavigateUrl = "#";

							if (!string.IsNullOrWhiteSpace(sTrackedFileParam))
							{
								string sDetailParam = "Details-File-" + Utils.StrToHTMLID(sTrackedFileParam);
								// Clicking posts back to reportUpdatePanel with
								// "Details-<kind>-<id>" as the argument. Backslashes are doubled
								// so the id survives inside the JavaScript string literal.
								imageLink.Attributes.Add("onclick", "__doPostBack('reportUpdatePanel', '" + sDetailParam.Replace("\\", "\\\\") + "'); return false;");
								imageLink.ImageUrl = "~/Files/Details.png";
								imageLink.ToolTip = WLEReporter.TranslateString("Details");
							}
							else if (!string.IsNullOrWhiteSpace(sGoalParam))
							{
								string sDetailParam = "Details-Goal-" + Utils.StrToHTMLID(sGoalParam);
								imageLink.Attributes.Add("onclick", "__doPostBack('reportUpdatePanel', '" + sDetailParam.Replace("\\", "\\\\") + "'); return false;");
								imageLink.ImageUrl = "~/Files/Details.png";
								imageLink.ToolTip = WLEReporter.TranslateString("Details");

							}
							else if (!string.IsNullOrWhiteSpace(sTrackedItemParam))
							{
								// Item trend arguments also carry this table's UID, joined to the
								// item id by '&'.
								string sDetailParam = "Details-Item-" + Utils.StrToHTMLID(UID) + "&" + Utils.StrToHTMLID(sTrackedItemParam);
								imageLink.Attributes.Add("onclick", "__doPostBack('reportUpdatePanel', '" + sDetailParam.Replace("\\", "\\\\") + "'); return false;");
								imageLink.ImageUrl = "~/Files/Trend.png";
								imageLink.ToolTip = WLEReporter.TranslateString("Trend");
							}
							else if (!string.IsNullOrWhiteSpace(sTrackedVisitorParam))
							{
								string sDetailParam = "Details-Visitor-" + Utils.StrToHTMLID(sTrackedVisitorParam);
								imageLink.Attributes.Add("onclick", "__doPostBack('reportUpdatePanel', '" + sDetailParam.Replace("\\", "\\\\") + "'); return false;");
								imageLink.ImageUrl = "~/Files/Details.png";
								imageLink.ToolTip = WLEReporter.TranslateString("Details");
							}

							controls.Add(new LiteralControl("<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\"><tr" + sBorderStyle + "><td valign=\"middle\"" + sBorderStyle + ">"));

							if (!string.IsNullOrWhiteSpace(sFilterParam))
							{
								Image filterImage = new Image();
								filterImage.ImageUrl = "~/Files/Filter.png";
								filterImage.ToolTip = WLEReporter.TranslateString("Filter");
								filterImage.CssClass = "FilterImage";
								filterImage.ClientIDMode = ClientIDMode.Static;
								// A static client ID lets page script find the filter icon by the
								// filter value.
								filterImage.ID = "PopupItem_" + Utils.StrToHTMLID(sFilterParam);
								controls.Add(filterImage);
								controls.Add(new LiteralControl("</td><td" + sBorderStyle + ">&nbsp;</td><td" + sBorderStyle + ">"));
							}

							// With only a filter attribute, no details icon is set, so no empty
							// image link or spacer cell is emitted.
							if (!string.IsNullOrEmpty(imageLink.ImageUrl))
							{
								controls.Add(imageLink);
								controls.Add(new LiteralControl("</td><td" + sBorderStyle + ">&nbsp;</td><td" + sBorderStyle + ">"));
							}

							bExtraControls = true;
						}

						// A real link needs both a URL and text, and the URL must pass IsLinkUrl.
						// The text is shortened in URL mode, spaced, and encoded, and the link
						// opens a new window with rel=nofollow.
						if (!string.IsNullOrWhiteSpace(sUrl) && !string.IsNullOrWhiteSpace(sLinkText) && IsLinkUrl(sUrl))
						{
							HyperLink urlLink = new HyperLink();
							urlLink.NavigateUrl = sUrl;
							urlLink.Text = Server.HtmlEncode(InsertHTMLTextSpaces(TruncateText(sLinkText, true), true));
							urlLink.Target = "_blank";
							urlLink.Attributes.Add("rel", "nofollow");
							controls.Add(urlLink);
						}
						else if (!string.IsNullOrWhiteSpace(sLinkText)) controls.Add(new LiteralControl(Server.HtmlEncode(sLinkText)));

						// Closes the layout table opened above.
						if (bExtraControls) controls.Add(new LiteralControl("</td></tr></table>"));
					}
					if (sTag == "br") controls.Add(new LiteralControl("<br>"));

					// Resumes scanning right after the '>'.
					iPos = iPos2 + 1;
				}
			}
		}

		public void AddRow(string value, WLEReporter.ReportCommand command)
		{
			if (command == WLEReporter.ReportCommand.TableSolidRow)
			{
				TableRow row = new TableRow();
				row.CssClass = "TableSolidRow";

				TableCell cell = new TableCell();
				cell.CssClass = "TableCell";

				// A solid row is one cell across all columns; its text is not split on tabs.
				cell.ColumnSpan = m_ColumnCount;

				TextToControls(value, cell.Controls);
				
				row.Cells.Add(cell);
				table.Rows.Add(row);

				m_Grouped = true;

				return;
			}

			if (m_ColumnCount > 0)
			{
				// Fields beyond ColumnCount are ignored. With a ColumnCount of 0, no normal row is
				// added at all.
				string[] rowTexts = value.Split('\t');

				int iInlineChartTextIndex = -1;
				if (m_InlineChartColumn != -1)
				{
					for (int i = 0; i < Math.Min(m_ColumnCount, rowTexts.Count()); i++) if (rowTexts[i].StartsWith("\u0001Chart\u0001"))
						{
							iInlineChartTextIndex = i;
							break;
						}
				}
				
				TableRow row = new TableRow();
				// The row's CSS class is the command name, e.g. "TableRow1".
				row.CssClass = command.ToString();

				for (int i = 0; i < Math.Min(m_ColumnCount, rowTexts.Count()); i++)
				{
					TableCell cell = new TableCell();
					cell.CssClass = "TableCell";

					// Widths come only from the first normal row, usually the title row. Later
					// rows inherit them through the table layout.
					if (!m_ColumnWidthsApplied && i < m_ColumnWidths.Count())
					{
						string sWidth=m_ColumnWidths[i];
						if (sWidth.EndsWith("%")) cell.Width = Unit.Percentage(Utils.StrToInt(sWidth.Substring(0, sWidth.Length - 1)));
					}

					if (i != iInlineChartTextIndex) TextToControls(rowTexts[i], cell.Controls);
					else if (command == WLEReporter.ReportCommand.TableRow1 || command == WLEReporter.ReportCommand.TableRow2)
					{
						cell.CssClass = "TableChartBarCell";

						long lVal;
						// The marker is 7 characters long, so the number follows it. A missing or
						// non-numeric value leaves the chart cell empty.
						if (rowTexts[i].Length > 7 && long.TryParse(rowTexts[i].Substring(7), out lVal))
						{
							// The bar is scaled into 0–199, and Max(1, …) guards against a zero
							// maximum. For example, 500 of 1000 gives 199*500/1000 = 99, drawing a
							// 100px bar and a 100px filler.
							long lWidth = 199 * lVal / Math.Max(1, MaxInlineChartValue);
							if (lWidth > 199) lWidth = 199;

							cell.Controls.Add(new LiteralControl
								(
									"<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\" width=\"" + InlineChartWidth + "\"><tr><td class=\"TableChartBar\" style=\"width:" + (lWidth + 1) + "px\"></td><td style=\"width:" + (InlineChartWidth - lWidth - 1) + "px\"></td></tr></table>"
								)
							);
						}
					}

					// In title and other non-data rows, the chart field's cell is not added (see
					// below), so the cell before it spans two columns instead.
					if (i == iInlineChartTextIndex - 1 && command != WLEReporter.ReportCommand.TableRow1 && command != WLEReporter.ReportCommand.TableRow2) cell.Attributes.Add("colspan", "2");

					if (command == WLEReporter.ReportCommand.TableTitleRow && State.SortableColumns != 0)
					{
						int i2 = i;
						// Sort numbering skips the chart field. With the chart at field 2, field 3
						// becomes sort column 3 (i2 = 2).
						if (iInlineChartTextIndex != -1 && iInlineChartTextIndex < i2) --i2;
						
						// SortColumn is 1-based and its sign gives the direction. A positive value
						// shows SortArr, and a negative one shows SortArrInv.
						if (i2 + 1 == Math.Abs(State.SortColumn))
						{
							Image image = new Image();
							image.ImageUrl = State.SortColumn > 0 ? "~/Files/SortArr.png" : "~/Files/SortArrInv.png";
							image.CssClass = "TableSortImage";
							cell.Controls.Add(image);
							cell.Attributes.Add("nowrap", "nowrap");
						}

						// Bit n of SortableColumns marks column n as sortable (1-based), since +
						// binds tighter than <<. For example, field 0 checks bit 1, value 2.
						if ((State.SortableColumns & (1 << i2 + 1)) != 0)
						{
							cell.Attributes.Add("onmouseover", "this.className='TableSortCell';");
							cell.Attributes.Add("onmouseout", "this.className='TableCell';");
							// Clicking the current sort column sends its negated SortColumn,
							// flipping the direction. Any other sortable column sends its positive
							// number.
							cell.Attributes.Add("onclick", "__doPostBack('" + tableUpdatePanel.ClientID + "', 'Sort-" + Utils.StrToHTMLID(UID).Replace("\\", "\\\\") + "$" + ((i2 + 1 == Math.Abs(State.SortColumn)) ? -State.SortColumn : i2 + 1) + "'); return false;");
						}
					}
					
					if (i != iInlineChartTextIndex || command == WLEReporter.ReportCommand.TableRow1 || command == WLEReporter.ReportCommand.TableRow2) row.Cells.Add(cell);
				}

				table.Rows.Add(row);

				// Set after the first normal row, so widths are applied once.
				m_ColumnWidthsApplied = true;

				// Only data rows count as content. Title, solid and other rows leave the table
				// "empty".
				if (command == WLEReporter.ReportCommand.TableRow1 || command == WLEReporter.ReportCommand.TableRow2) m_Empty = false;

				return;
			}
		}

		public void AddControlRow()
		{
			// Nothing is added without state, with a PageCount of 0, or with an ItemsPerPage of 0.
			if (State == null || State.PageCount == 0 || State.ItemsPerPage == 0) return;
			
			// Small tables get no control row. For example, 30 items with a default of 100 per
			// page compare against min(50, 100) = 50, so no row is added. An ItemCount of 0 does
			// not skip it.
			if (State.ItemCount != 0 && State.ItemCount < Math.Min(50, State.DefaultItemsPerPage)) return;


			TableRow row = new TableRow();
			row.CssClass = "TableControlRow";
			
			TableCell cell = new TableCell();
			cell.CssClass = "TableCell";
			
			cell.ColumnSpan = m_ColumnCount;


			HtmlGenericControl div = new HtmlGenericControl("div");
			div.Style.Add("float", "left");
			cell.Controls.Add(div);

			// A jQuery expression for the element's distance from the top of the viewport, sent
			// with each postback argument.
			const string sPageOffset = "($(this).offset().top-$(window).scrollTop()).toString()";

			div.Controls.Add(new LiteralControl(WLEReporter.TranslateString("Show items:") + " "));
			
			DropDownList ddlPageItemCount = new DropDownList();
			ddlPageItemCount.CssClass = "TableControl";

			ddlPageItemCount.Items.Add("50");
			ddlPageItemCount.Items.Add("100");
			ddlPageItemCount.Items.Add("200");
			// Grouped tables stop at 200 per page. A PageCount of -1 adds the larger sizes and
			// also skips the page navigation below, which needs PageCount > 0.
			if (!m_Grouped)
			{
				ddlPageItemCount.Items.Add("500");
				ddlPageItemCount.Items.Add("1000");
				if (State.PageCount == -1)
				{
					ddlPageItemCount.Items.Add("2000");
					ddlPageItemCount.Items.Add("5000");
					ddlPageItemCount.Items.Add("10000");
				}
			}
			
			// Walks the ascending list to select ItemsPerPage, inserting it in order if it is
			// missing. For example, 150 is inserted before "200" and selected. Reaching the end,
			// which the <= bound allows, appends it.
			for (int i = 0; i <= ddlPageItemCount.Items.Count; i++)
			{
				if (i == ddlPageItemCount.Items.Count)
				{
					ddlPageItemCount.Items.Insert(i, State.ItemsPerPage.ToString());
					ddlPageItemCount.SelectedIndex = i;
					break;
				}

				int iCount = Utils.StrToInt(ddlPageItemCount.Items[i].Text);
				if (iCount > State.ItemsPerPage)
				{
					ddlPageItemCount.Items.Insert(i, State.ItemsPerPage.ToString());
					ddlPageItemCount.SelectedIndex = i;
					break;
				}
				if (iCount == State.ItemsPerPage)
				{
					ddlPageItemCount.SelectedIndex = i;
					break;
				}
			}

			ddlPageItemCount.ID = "PageItemCount-" + Utils.StrToHTMLID(UID);
			ddlPageItemCount.ClientIDMode = ClientIDMode.Static;

			// Posts "PageItemCount-<id>$<size>$<offset>" to this table's update panel.
			ddlPageItemCount.Attributes.Add("onchange", "__doPostBack('" + tableUpdatePanel.ClientID + "', '" + ddlPageItemCount.ID.Replace("\\", "\\\\") + "$'+this.options[this.selectedIndex].value+'$'+" + sPageOffset + "); return false;");
			div.Controls.Add(ddlPageItemCount);

			if (State.PageCount > 0)
			{
				HtmlGenericControl div2 = new HtmlGenericControl("div");
				div2.Style.Add("float", "right");
				div2.Style.Add("padding-top", "2px");
				div2.Style.Add("text-align", "center");
				cell.Controls.Add(div2);

				HyperLink navLinkFirst = new HyperLink();
				navLinkFirst.NavigateUrl = "#";
				navLinkFirst.CssClass = "TableControlButton";
				navLinkFirst.ToolTip = WLEReporter.TranslateString("First page");
				// PageIndex is 1-based: First and Prev are enabled past page 1, and Next and Last
				// before the final page. Disabled links get the "D" images and no onclick.
				navLinkFirst.Enabled = State.PageIndex > 1;
				navLinkFirst.ImageUrl = navLinkFirst.Enabled ? "~/Files/PageFirst.png" : "~/Files/PageFirstD.png";
				navLinkFirst.ID = "PageNav-First-" + Utils.StrToHTMLID(UID);
				navLinkFirst.ClientIDMode = ClientIDMode.Static;
				// The navigation argument is "<link ID>$<offset>".
				if (navLinkFirst.Enabled) navLinkFirst.Attributes.Add("onclick", "__doPostBack('" + tableUpdatePanel.ClientID + "', '" + navLinkFirst.ID.Replace("\\", "\\\\") + "$'+" + sPageOffset + "); return false;");
				div2.Controls.Add(navLinkFirst);

				HyperLink navLinkPrev = new HyperLink();
				navLinkPrev.NavigateUrl = "#";
				navLinkPrev.CssClass = "TableControlButton";
				navLinkPrev.ToolTip = WLEReporter.TranslateString("Previous page");
				navLinkPrev.Enabled = State.PageIndex > 1;
				navLinkPrev.ImageUrl = navLinkPrev.Enabled ? "~/Files/PagePrev.png" : "~/Files/PagePrevD.png";
				navLinkPrev.ID = "PageNav-Prev-" + Utils.StrToHTMLID(UID);
				navLinkPrev.ClientIDMode = ClientIDMode.Static;
				if (navLinkPrev.Enabled) navLinkPrev.Attributes.Add("onclick", "__doPostBack('" + tableUpdatePanel.ClientID + "', '" + navLinkPrev.ID.Replace("\\", "\\\\") + "$'+" + sPageOffset + "); return false;");
				div2.Controls.Add(navLinkPrev);

				// The two %s placeholders of the translated text are filled in order with
				// PageIndex and PageCount, so 3 and 10 give "Page 3 of 10". A missing placeholder
				// is simply left out.
				string sPageText = WLEReporter.TranslateString("Page %s of %s");
				int iPos = sPageText.IndexOf("%s");
				if (iPos != -1) sPageText = sPageText.Substring(0, iPos) + State.PageIndex + sPageText.Substring(iPos + 2);
				iPos = sPageText.IndexOf("%s");
				if (iPos != -1) sPageText = sPageText.Substring(0, iPos) + State.PageCount + sPageText.Substring(iPos + 2);

				div2.Controls.Add(new LiteralControl(" " + sPageText + " "));

				HyperLink navLinkNext = new HyperLink();
				navLinkNext.NavigateUrl = "#";
				navLinkNext.CssClass = "TableControlButton";
				navLinkNext.ToolTip = WLEReporter.TranslateString("Next page");
				navLinkNext.Enabled = State.PageIndex < State.PageCount;
				navLinkNext.ImageUrl = navLinkNext.Enabled ? "~/Files/PageNext.png" : "~/Files/PageNextD.png";
				navLinkNext.ID = "PageNav-Next-" + Utils.StrToHTMLID(UID);
				navLinkNext.ClientIDMode = ClientIDMode.Static;
				if (navLinkNext.Enabled) navLinkNext.Attributes.Add("onclick", "__doPostBack('" + tableUpdatePanel.ClientID + "', '" + navLinkNext.ID.Replace("\\", "\\\\") + "$'+" + sPageOffset + "); return false;");
				div2.Controls.Add(navLinkNext);

				HyperLink navLinkLast = new HyperLink();
				navLinkLast.NavigateUrl = "#";
				navLinkLast.CssClass = "TableControlButton";
				navLinkLast.ToolTip = WLEReporter.TranslateString("Last page");
				navLinkLast.Enabled = State.PageIndex < State.PageCount;
				navLinkLast.ImageUrl = navLinkLast.Enabled ? "~/Files/PageLast.png" : "~/Files/PageLastD.png";
				navLinkLast.ID = "PageNav-Last-" + Utils.StrToHTMLID(UID);
				navLinkLast.ClientIDMode = ClientIDMode.Static;
				if (navLinkLast.Enabled) navLinkLast.Attributes.Add("onclick", "__doPostBack('" + tableUpdatePanel.ClientID + "', '" + navLinkLast.ID.Replace("\\", "\\\\") + "$'+" + sPageOffset + "); return false;");
				div2.Controls.Add(navLinkLast);
			}

			row.Cells.Add(cell);
			table.Rows.Add(row);
		}

		protected void Page_Load(object sender, EventArgs e)
		{
			// m_Empty is still true if no data row was added before this runs, so the info message
			// replaces the table.
			if (m_Empty)
			{
				table.Visible = false;
				infoPanel.Visible = true;
				infoLabel.Text = Server.HtmlEncode(WLEReporter.TranslateString("No data available for the selected date range."));
			}
			else
			{
				table.Visible = true;
				table.Attributes.Add("bordercolor", "#555555");

				// Dashboard items hide the outer title panel and instead put the title in a row of
				// their own above all rows.
				if (m_Dashboard)
				{
					titleLabel.Visible = false;
					TableRow row = new TableRow();
					row.CssClass = "DashboardItemTitleCell";
					
					TableCell cell = new TableCell();
					Label titleLabel2 = new Label();
					titleLabel2.Text = Server.HtmlEncode(m_Title);
					titleLabel2.CssClass = "DashboardItemTitle";
					cell.Controls.Add(titleLabel2);
					cell.ColumnSpan = m_ColumnCount;
					row.Cells.Add(cell);
					
					// AddAt(0) places the title above every row already added.
					table.Rows.AddAt(0, row);

					if (m_DashboardItemLink != null)
					{
						row = new TableRow();
						row.CssClass = "DashboardItemLinkCell";

						cell = new TableCell();
						cell.ColumnSpan = m_ColumnCount;
						row.Cells.Add(cell);
						table.Rows.Add(row);
						cell.Controls.Add(m_DashboardItemLink);
						// The link reference is cleared once the link is placed in its row.
						m_DashboardItemLink = null;
					}

				}
				infoPanel.Visible = false;
			}

			if (m_Dashboard) titlePanel.Visible = false;

			// A spacer paragraph follows every table except a non-empty dashboard item.
			if (!m_Dashboard || m_Empty) this.Controls.Add(new LiteralControl("<p><br /></p>"));
		}
	}
}
