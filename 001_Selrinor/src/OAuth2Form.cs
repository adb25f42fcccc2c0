/*
 * Hosts the sign-in browser and connects it to OAuth2Controller: finished pages pass their title
 * to the controller, controller URI changes navigate the browser, completion clears the browser's
 * authentication cache, and every navigated URL goes to ProcessUri.
 */
using System.Windows.Forms;
using System.Reflection; // for log4net

namespace Selrinor {
	public partial class OAuth2Form : ArqForm {
		OAuth2Controller controller;

		public OAuth2Form(OAuth2Controller theController) {
			controller = theController;

			InitializeComponent();

			webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler((a, b) => {
				controller.WebDocumentTitle = webBrowser.DocumentTitle;
			});
			controller.WebDocumentUriChanged += (a, b) => {
				webBrowser.Url = controller.WebDocumentUri;
			};
			controller.AuthenticationDidComplete += (a, b) => {
				dynamic myDoc = webBrowser.Document;
				myDoc.ExecCommand("ClearAuthenticationCache", false, null);
			};
		}

		private void webBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e) {
			controller.ProcessUri(e.Url);
		}

		// Log4Net logging
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
