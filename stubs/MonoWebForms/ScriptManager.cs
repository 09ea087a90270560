// Stand-in for the browser history of ASP.NET AJAX (ScriptManager.AddHistoryPoint, IsNavigating, the Navigate event
// and HistoryEventArgs), which Mono's System.Web.Extensions lacks. A history point travels as a data item of the
// partial update and becomes the page's URL hash; Back and Forward change the hash, and the client script posts the
// hash's state back to this control, which raises Navigate. Reached by the name ScriptManager from namespace
// Jaltavan.WLEWebApp.
using System;
using System.Collections.Specialized;
using System.Text;
using System.Web;
using System.Web.UI;

namespace Jaltavan.WLEWebApp
{
    public class HistoryEventArgs : EventArgs
    {
        private NameValueCollection m_State;

        public HistoryEventArgs(NameValueCollection state)
        {
            m_State = state;
        }

        public NameValueCollection State { get { return m_State; } }
    }

    public class ScriptManager : System.Web.UI.ScriptManager, IPostBackEventHandler
    {
        private const string HistoryScript = @"(function () {
            var prm = Sys.WebForms.PageRequestManager.getInstance(), current = location.hash;
            prm.add_pageLoaded(function (sender, args) {
                var point = args.get_dataItems()['%ClientID%'];
                if (point !== undefined) {
                    current = '#' + point;
                    location.hash = point;
                }
            });
            window.addEventListener('hashchange', function () {
                if (location.hash == current)
                    return;
                current = location.hash;
                if (Array.indexOf(prm._asyncPostBackControlIDs, '%UniqueID%') == -1) {
                    prm._asyncPostBackControlIDs.push('%UniqueID%');
                    prm._asyncPostBackControlClientIDs.push('%ClientID%');
                }
                __doPostBack('%UniqueID%', location.hash.substr(1));
            });
        })();";

        public event EventHandler<HistoryEventArgs> Navigate;

        public bool IsNavigating
        {
            get { return Page.Request.Form["__EVENTTARGET"] == UniqueID; }
        }

        public void AddHistoryPoint(NameValueCollection state, string title)
        {
            StringBuilder point = new StringBuilder();
            foreach (string key in state.AllKeys)
                point.Append((point.Length > 0 ? "&" : "") + HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(state[key]));
            RegisterDataItem(this, point.ToString());
        }

        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            if (Navigate != null)
                Navigate(this, new HistoryEventArgs(HttpUtility.ParseQueryString(eventArgument ?? "")));
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (!IsInAsyncPostBack)
                Page.ClientScript.RegisterStartupScript(typeof(ScriptManager), "History",
                    HistoryScript.Replace("%ClientID%", ClientID).Replace("%UniqueID%", UniqueID), true);
        }
    }
}
