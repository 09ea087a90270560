// Stand-in for the .NET behaviour of UpdatePanel that Mono's System.Web.Extensions lacks: the content template's
// controls exist as soon as the template is set (Mono creates them only in OnInit), so that ReportWebForm can
// fill a ReportTableControl before adding it to the page; and a panel that a partial update refreshes inside a
// panel that it does not refresh is sent to the browser (Mono hands it to the outer panel, which drops it).
// Reached by the name UpdatePanel from namespace Jaltavan.WLEWebApp.
using System.ComponentModel;
using System.Web.UI;

namespace Jaltavan.WLEWebApp
{
    public class UpdatePanel : System.Web.UI.UpdatePanel
    {
        [Browsable(false)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateInstance(TemplateInstance.Single)]
        public new ITemplate ContentTemplate
        {
            get { return base.ContentTemplate; }
            set
            {
                if (value != null)
                    value.InstantiateIn(ContentTemplateContainer);
            }
        }

        protected override void RenderChildren(HtmlTextWriter writer)
        {
            Control parent = Parent;
            while (parent != null && !(parent is System.Web.UI.UpdatePanel))
                parent = parent.Parent;
            System.Web.UI.UpdatePanel parentPanel = parent as System.Web.UI.UpdatePanel;
            if (!IsInPartialRendering || parentPanel == null || parentPanel.IsInPartialRendering || !parentPanel.ChildrenAsTriggers)
            {
                base.RenderChildren(writer);
                return;
            }
            parentPanel.ChildrenAsTriggers = false;
            try
            {
                base.RenderChildren(writer);
            }
            finally
            {
                parentPanel.ChildrenAsTriggers = true;
            }
        }
    }
}
