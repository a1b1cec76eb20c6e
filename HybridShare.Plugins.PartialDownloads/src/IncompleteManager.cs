using System;
using System.Collections;
using System.IO;
using System.Xml;
using HybridShare.Utils;
using Niry.Utils;

namespace HybridShare.Plugins.PartialDownloads
{
	/// <summary>
	/// Keeps the unfinished downloads in Incomplete.xml in the config folder, so that they are
	/// listed again at the next start.
	/// </summary>
	public static class IncompleteManager
	{
		/// <summary>
		/// Serializes the read-modify-write in Add and Delete. Load reads without taking it.
		/// </summary>
		static object fileLock = new object ();
		
		static string XmlFile {
			get { return Path.Combine (Paths.ConfigDirectory, "Incomplete.xml"); }
		}
		
		public static void Load (TransfersViewer viewer)
		{
			foreach (IncompleteFileInfo info in Read ())
				viewer.Add (info);
		}
		
		public static void Add (IncompleteFileInfo info)
		{
			lock (fileLock) {
				ArrayList list = Read ();
				// The entry equal by checksum and length is removed first, so the file keeps one
				// entry per file, holding the newest parts.
				list.Remove (info);
				list.Add (info);
				Write (list);
			}
		}
		
		public static void Delete (IncompleteFileInfo info)
		{
			lock (fileLock) {
				ArrayList list = Read ();
				list.Remove (info);
				Write (list);
			}
		}
		
		static ArrayList Read ()
		{
			ArrayList list = new ArrayList ();
			// A missing file or a parse error gives an empty list, never null. Add and Delete then
			// overwrite an unreadable file with only what they hold.
			if (!File.Exists (XmlFile))
				return list;
			try {
				XmlDocument doc = new XmlDocument ();
				doc.XmlResolver = null;
				doc.Load (XmlFile);
				foreach (XmlElement file in doc.DocumentElement.GetElementsByTagName ("file")) {
					IncompleteFileInfo info = new IncompleteFileInfo ();
					info.SaveName = file.GetAttribute ("name");
					// A missing or non-numeric length throws and stops reading, but the files read
					// before it stay in the list.
					info.Length = long.Parse (file.GetAttribute ("length"));
					info.SHA1Sum = file.GetAttribute ("sha1");
					info.Parts = file.GetAttribute ("parts");
					list.Add (info);
				}
			} catch (Exception e) {
				Debug.Log ("Read Incomplete: {0}", e.Message);
			}
			return list;
		}
		
		static void Write (ArrayList list)
		{
			try {
				// Each write replaces the whole file.
				XmlTextWriter xml = new XmlTextWriter (XmlFile, System.Text.Encoding.UTF8);
				xml.Formatting = Formatting.Indented;
				xml.WriteStartElement ("incomplete");
				foreach (IncompleteFileInfo info in list) {
					xml.WriteStartElement ("file");
					xml.WriteAttributeString ("name", info.SaveName);
					xml.WriteAttributeString ("length", info.Length.ToString ());
					xml.WriteAttributeString ("sha1", info.SHA1Sum);
					xml.WriteAttributeString ("parts", info.Parts);
					xml.WriteEndElement ();
				}
				xml.WriteEndElement ();
				xml.Close ();
			} catch (Exception e) {
				Debug.Log ("Write Incomplete: {0}", e.Message);
			}
		}
	}
}
