/*
 * Holds the view settings of a report page: date range, selected item, filter text and per-table
 * items for sorting, paging, map and chart mode. The whole object can be serialised into a
 * compressed Base64 string and restored from it. ToReporterStateString renders it as the INI-style
 * text ReportExport passes to the engine. Items are created on demand by UID, so callers never
 * handle a missing item.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.IO;
using System.Text;
using Jaltavan.WebLogExpert;

namespace Jaltavan.WLEWebApp
{
//-----------------------------------------------------------------------------
[Serializable]
public class ReportStateItem
{
    /// <summary>
    /// A new item starts with chart supported, map shown and daily activity charts; the numeric
    /// fields start at 0.
    /// </summary>
    protected bool m_ChartSupported = true;
    protected bool m_ShowMap = true;
    protected string m_ActivityChartMode = "daily";
    
    /// <summary>
    /// Only SortColumn, PageIndex, ItemsPerPage, ShowMap and ActivityChartMode reach the engine
    /// text; the other values travel only in the serialised state.
    /// </summary>
    protected long m_SortableColumns;
    protected int m_SortColumn;
    protected int m_PageCount;
    protected int m_PageIndex;
    protected int m_ItemsPerPage;
    protected int m_DefaultItemsPerPage;
    protected int m_ItemCount;
    protected bool m_MapSupported;

//-----------------------------------------------------------------------------
    public long SortableColumns
    {
        get { return m_SortableColumns; }
        set { m_SortableColumns = value; }
    }
//-----------------------------------------------------------------------------
    public int SortColumn
    {
        get { return m_SortColumn; }
        set { m_SortColumn = value; }
    }
//-----------------------------------------------------------------------------
    public int PageCount
    {
        get { return m_PageCount; }
        set { m_PageCount = value; }
    }
//-----------------------------------------------------------------------------
    public int PageIndex
    {
        get { return m_PageIndex; }
        set { m_PageIndex = value; }
    }
//-----------------------------------------------------------------------------
    public int ItemsPerPage
    {
        get { return m_ItemsPerPage; }
        set { m_ItemsPerPage = value; }
    }
//-----------------------------------------------------------------------------
    public int DefaultItemsPerPage
    {
        get { return m_DefaultItemsPerPage; }
        set { m_DefaultItemsPerPage = value; }
    }
//-----------------------------------------------------------------------------
    public int ItemCount
    {
        get { return m_ItemCount; }
        set { m_ItemCount = value; }
    }
//-----------------------------------------------------------------------------
    public bool MapSupported
    {
        get { return m_MapSupported; }
        set { m_MapSupported = value; }
    }
//-----------------------------------------------------------------------------
    public bool ChartSupported
    {
        get { return m_ChartSupported; }
        set { m_ChartSupported = value; }
    }
//-----------------------------------------------------------------------------
    public bool ShowMap
    {
        get { return m_ShowMap; }
        set { m_ShowMap = value; }
    }
//-----------------------------------------------------------------------------
    public string ActivityChartMode
    {
        get { return m_ActivityChartMode; }
        set { m_ActivityChartMode = value; }
    }
}

//-----------------------------------------------------------------------------
[Serializable]
public class ReportState
{
    protected Dictionary<string, ReportStateItem> m_Items = new Dictionary<string, ReportStateItem>();

    protected DateTime m_StartDate;
    protected DateTime m_EndDate;
    protected string m_SelectedUID;
    protected string m_SelectedTrackedItem;
    protected string m_Filters;
//-----------------------------------------------------------------------------
    public DateTime StartDate
    {
        get { return m_StartDate; }
        set { m_StartDate = value; }
    }
//-----------------------------------------------------------------------------
    public DateTime EndDate
    {
        get { return m_EndDate; }
        set { m_EndDate = value; }
    }
//-----------------------------------------------------------------------------
    public string SelectedUID
    {
        get { return m_SelectedUID; }
        set { m_SelectedUID = value; }
    }
//-----------------------------------------------------------------------------
    public string SelectedTrackedItem
    {
        get { return m_SelectedTrackedItem; }
        set { m_SelectedTrackedItem = value; }
    }
//-----------------------------------------------------------------------------
    public ReportStateItem GetItem(string UID)
    {
        // An unknown UID gets a default item that is also stored, so even a read adds a section to
        // ToReporterStateString.
        if (m_Items.ContainsKey(UID))
            return m_Items[UID];
        ReportStateItem item = new ReportStateItem();
        m_Items[UID] = item;
        return item;
    }
//-----------------------------------------------------------------------------
    public string Filters
    {
        get { return m_Filters; }
        set { m_Filters = value; }
    }
//-----------------------------------------------------------------------------
    public string ToReporterStateString()
    {
        StringBuilder sb = new StringBuilder();
        
        // Writes one section per item, then the filters section. A default item "*" yields [*],
        // TableSortColumn=0, TablePage=0, TableItemsPerPage=0, ChartShowMap=1 and
        // ActivityChartMode=daily, each line ending in \n.
        foreach (KeyValuePair<string, ReportStateItem> item in m_Items)
        {
            sb.Append("[" + item.Key + "]\n");
            sb.Append("TableSortColumn=" + item.Value.SortColumn.ToString() + "\n");
            sb.Append("TablePage=" + item.Value.PageIndex.ToString() + "\n");
            sb.Append("TableItemsPerPage=" + item.Value.ItemsPerPage.ToString() + "\n");
            sb.Append("ChartShowMap=" + (item.Value.ShowMap ? "1" : "0") + "\n");
            sb.Append("ActivityChartMode=" + item.Value.ActivityChartMode + "\n");
        }
        sb.Append("[Filters]\n");
        // The filter text is appended unchanged under the header; a null value adds nothing after
        // it.
        sb.Append(Filters);

        return sb.ToString();
    }
//-----------------------------------------------------------------------------
    public void Clear()
    {
        // Dates and filters are kept; only items and the selection are reset.
        m_Items.Clear();
        SelectedUID = null;
        SelectedTrackedItem = null;
    }
//-----------------------------------------------------------------------------
    public static ReportState CreateFromString(string st)
    {
        // Null or empty input gives null, the same result as state that fails to deserialise.
        if (String.IsNullOrEmpty(st))
            return null;
        // Reverses SaveToString: Base64 of compressed bytes is decoded and decompressed, then
        // encoded back to Base64 because LosFormatter reads a Base64 string.
        byte[] buf = Convert.FromBase64String(st);
        buf = Compressor.Decompress(buf);

        // With the MAC flag and the "ReportState" modifier, data not produced under the same
        // settings fails the check and becomes null in the catch; Base64 or decompression errors
        // above are not caught here.
        LosFormatter formatter = new LosFormatter(true, "ReportState");
        ReportState state = null;
        try { state = (ReportState)formatter.Deserialize(Convert.ToBase64String(buf)); }
        catch { }
        return state;    
    }
//-----------------------------------------------------------------------------
    public string SaveToString()
    {
        // Must use the same MAC settings as CreateFromString for a saved string to load again.
        LosFormatter formatter = new LosFormatter(true, "ReportState");
        StringWriter writer = new StringWriter();
        formatter.Serialize(writer, this);
        string st = writer.ToString();
        // LosFormatter writes Base64, which is decoded to bytes for compression and then encoded
        // again to travel as text.
        byte[] buf = Convert.FromBase64String(st);
        buf = Compressor.Compress(buf);
        return Convert.ToBase64String(buf);
    }
}

}
