using System;
using System.IO;

using Niry.Network;
using Niry.Utils;
using HybridShare.Protocol;

namespace HybridShare.Plugins.Search
{
	/// <summary>
	/// Answers one "search" request: goes through the shared folders in a worker thread and sends
	/// back each file and folder whose name contains the text and that fits the file type and size
	/// options, as "search-result" with its path from the shared folder ("/dir/name").
	/// </summary>
	public class Finder
	{
		// Extensions of each file type of MoreOptionsBar but "Any"
		private static readonly string [][] extensions = {
			new string [] { "Audio", "aac", "flac", "m4a", "mid", "mp3", "ogg", "wav", "wma" },
			new string [] { "Document", "doc", "docx", "htm", "html", "odp", "ods", "odt", "pdf", "ppt", "rtf", "txt", "xls" },
			new string [] { "Executable", "bat", "bin", "com", "exe", "msi", "run", "sh" },
			new string [] { "Image", "bmp", "gif", "jpeg", "jpg", "png", "svg", "tif", "tiff" },
			new string [] { "Package", "7z", "bz2", "deb", "gz", "rar", "rpm", "tar", "tgz", "xz", "zip" },
			new string [] { "Video", "avi", "flv", "mkv", "mov", "mp4", "mpeg", "mpg", "ogv", "webm", "wmv" } };

		private PeerSocket peer;
		private uint id;
		private string what;
		private string fileType;
		private string sizeType;
		private long size;
		private volatile bool running;

		public Finder (PeerSocket peer, XmlRequest xml)
		{
			this.peer = peer;
			id = UInt32.Parse ((string) xml.Attributes ["id"]);
			what = ((string) xml.Attributes ["what"]).ToLower ();
			fileType = (string) xml.Attributes ["file-type"];
			sizeType = (string) xml.Attributes ["size-type"];
			// B, KB, MB, GB: each unit 1024 of the one before
			int unit = Array.IndexOf (new string [] { "B", "KB", "MB", "GB" }, xml.Attributes ["size-unit"]);
			size = Int64.Parse ((string) xml.Attributes ["size"]) << (10 * Math.Max (unit, 0));
		}

		public uint Id { get { return id; } }

		public void Start ()
		{
			running = true;
			Dispatch.Run (delegate {
				try {
					foreach (string root in MyInfo.SharedPaths)
						Find (root.TrimEnd ('/'), root);
				} catch (Exception e) {
					Debug.Log ("Finder: {0}", e.Message);
				}
			});
		}

		public void Stop ()
		{
			running = false;
		}

		private void Find (string root, string dir)
		{
			foreach (string path in Directory.GetFileSystemEntries (dir)) {
				if (!running)
					return;
				bool isDir = Directory.Exists (path);
				if (Path.GetFileName (path).ToLower ().Contains (what) && Fits (path, isDir)) {
					XmlRequest xml = new XmlRequest ();
					xml.FirstTag = "search-result";
					xml.Attributes.Add ("id", id);
					xml.Attributes.Add ("path", path.Substring (root.Length));
					xml.Attributes.Add ("isDir", isDir);
					peer.Send (xml.GenerateXml ());
				}
				if (isDir)
					Find (root, path);
			}
		}

		// A folder has no type or size: it fits only when both are "Any"
		private bool Fits (string path, bool isDir)
		{
			if (isDir)
				return fileType == "Any" && sizeType == "Any";

			if (fileType != "Any") {
				string ext = FileUtils.GetExtension (path);
				string [] types = Array.Find (extensions, delegate (string [] list) { return list [0] == fileType; });
				if (ext == null || types == null || Array.IndexOf (types, ext.ToLower (), 1) < 0)
					return false;
			}

			long length = new System.IO.FileInfo (path).Length;
			if (sizeType == "At Least")
				return length >= size;
			if (sizeType == "At Most")
				return length <= size;
			return true;
		}
	}
}
