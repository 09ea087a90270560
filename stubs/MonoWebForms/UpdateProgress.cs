// Stand-in for the .NET behaviour of UpdateProgress that Mono's System.Web.Extensions lacks: the progress
// template's controls exist from the start of the page (Mono creates them only in OnPreRender), so that
// ReportWebForm.Page_Load finds loadingLabel. Reached by the name UpdateProgress from namespace Jaltavan.WLEWebApp.
using System;
using System.Web.UI;

namespace Jaltavan.WLEWebApp
{
    public class UpdateProgress : System.Web.UI.UpdateProgress
    {
        private class EmptyTemplate : ITemplate
        {
            public void InstantiateIn(Control container)
            {
            }
        }

        protected override void CreateChildControls()
        {
            if (ProgressTemplate != null)
                ProgressTemplate.InstantiateIn(this);
        }

        protected override void OnPreRender(EventArgs e)
        {
            EnsureChildControls();
            ProgressTemplate = new EmptyTemplate();
            base.OnPreRender(e);
        }
    }
}
