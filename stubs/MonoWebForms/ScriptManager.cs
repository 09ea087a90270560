// Stand-in for the browser history of ASP.NET AJAX (ScriptManager.AddHistoryPoint, IsNavigating, the Navigate
// event and HistoryEventArgs), which Mono's System.Web.Extensions lacks. Reached by the name ScriptManager from
// namespace Jaltavan.WLEWebApp.
using System;
using System.Collections.Specialized;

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

    public class ScriptManager : System.Web.UI.ScriptManager
    {
        public event EventHandler<HistoryEventArgs> Navigate;

        public bool IsNavigating { get { return false; } }

        public void AddHistoryPoint(NameValueCollection state, string title)
        {
        }
    }
}
