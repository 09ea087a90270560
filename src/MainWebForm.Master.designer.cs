namespace Jaltavan.WLEWebApp
{
	public partial class MainWebForm
	{
		protected global::System.Web.UI.WebControls.ContentPlaceHolder headContentPlaceHolder;
		protected global::System.Web.UI.HtmlControls.HtmlForm mainForm;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl headerDiv;
		protected global::System.Web.UI.WebControls.Label titleLabel;
		protected global::System.Web.UI.WebControls.ContentPlaceHolder navigationContentPlaceHolder;
		protected global::System.Web.UI.WebControls.Panel userPanel;
		protected global::System.Web.UI.WebControls.HyperLink homeHyperLink;
		protected global::System.Web.UI.WebControls.Label userNameLabel;
		protected global::System.Web.UI.WebControls.Panel userLogoutPanel;
		protected global::System.Web.UI.WebControls.LinkButton logoutLinkButton;
		protected global::System.Web.UI.WebControls.Panel headerLinePanel;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl mainContentDiv;
		protected global::System.Web.UI.WebControls.ContentPlaceHolder mainContentPlaceHolder;
	}
}
