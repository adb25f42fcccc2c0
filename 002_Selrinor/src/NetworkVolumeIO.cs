using System.IO;

namespace Selrinor
{
	/// <summary>
	/// Read and write NetworkVolumes to an output stream. A NetworkVolume is a uuid followed by the Unix path, the Windows path and the username.
	/// </summary>
	public class NetworkVolumeIO
	{
		/// <summary>
		/// Fields are read in the order Write emits them. The first failed read stops here and
		/// returns null with the error set.
		/// </summary>
		public static NetworkVolume Read(Stream stream, ref FError error)
		{
			string uuid = null;
			string unixPath = null;
			string windowsPath = null;
			string username = null;
			if (!StringIO.Read(ref uuid, stream, ref error)
			   || !StringIO.Read(ref unixPath, stream, ref error)
			   || !StringIO.Read (ref windowsPath, stream, ref error)
			   || !StringIO.Read (ref username, stream, ref error)) {
				return null;
			}
			return new NetworkVolume (uuid, unixPath, windowsPath, username);
		}

		/// <summary>
		/// This order defines the stream format and must stay in step with Read.
		/// </summary>
		public static void Write(NetworkVolume NetworkVolume, MemoryStream stream) {
			StringIO.Write(NetworkVolume.UUID, stream);
			StringIO.Write(NetworkVolume.UnixPath, stream);
			StringIO.Write(NetworkVolume.WindowsPath, stream);
			StringIO.Write(NetworkVolume.Username, stream);
		}
	}
}
