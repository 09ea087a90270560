// Stand-in for the .NET behaviour of TreeView that Mono's System.Web lacks: SelectedNodeChanged is raised once, for
// the node that the user chose, and not again when the page's handler selects or deselects nodes itself (Mono raises
// it for every change of the selection). Reached by the name TreeView from namespace Jaltavan.WLEWebApp.
using System;

namespace Jaltavan.WLEWebApp
{
    public class TreeView : System.Web.UI.WebControls.TreeView
    {
        private bool m_PostBackSelection;

        protected override void RaisePostBackEvent(string eventArgument)
        {
            m_PostBackSelection = true;
            try
            {
                base.RaisePostBackEvent(eventArgument);
            }
            finally
            {
                m_PostBackSelection = false;
            }
        }

        protected override void OnSelectedNodeChanged(EventArgs e)
        {
            if (!m_PostBackSelection)
                return;
            // Cleared before the base call, so a handler that changes the selection while the
            // event runs gets no second SelectedNodeChanged from this control.
            m_PostBackSelection = false;
            base.OnSelectedNodeChanged(e);
        }
    }
}
