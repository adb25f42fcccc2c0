// The maker's update feed (the agent's AppcastUriBuilder.AppcastUriString), a plain stand-in
// written for this project: an appcast whose one item is the version given with --appcast-version
// VERSION, or written to appcast/version in the stand-in's folder (read on each request); none
// there, 404. The installer's download host is not served: running it needs Windows.
using System.IO;
using System.Security;

namespace Selrinor
{
	public partial class Cloud
	{
		private string AppcastVersionFile { get { return Path.Combine(Folder("appcast"), "version"); } }

		private void RegisterAppcast()
		{
			if (Option("appcast-version") != null) {
				File.WriteAllText(AppcastVersionFile, Option("appcast-version"));
			}
			Register("updates.example", "GET", "/download/arq5windows.xml", Appcast);
		}

		private Response Appcast(Request theRequest)
		{
			if (!File.Exists(AppcastVersionFile)) {
				return Response.Text(404, "no version");
			}
			string version = SecurityElement.Escape(File.ReadAllText(AppcastVersionFile).Trim());
			return Response.Text(200, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
				+ "<rss version=\"2.0\" xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\">\n"
				+ "  <channel>\n    <title>Updates</title>\n    <item>\n      <title>Version " + version + "</title>\n"
				+ "      <enclosure url=\"https://downloads.example/download/backup/ArqSetup" + version + ".msi\" sparkle:version=\"" + version + "\" type=\"application/octet-stream\"/>\n"
				+ "    </item>\n  </channel>\n</rss>\n", "application/xml");
		}
	}
}
