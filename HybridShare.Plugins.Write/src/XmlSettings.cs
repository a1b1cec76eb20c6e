/*
 * Holds the plugin's three settings in static fields and loads and saves them as Write.xml in the
 * settings folder. Read and write errors are only logged. A missing or bad file leaves the fields
 * unset, and the writable path then falls back to the first shared path.
 */
using System;
using System.IO;
using System.Xml;

using Niry.Utils;

using HybridShare.Protocol;

namespace HybridShare.Plugins.Write
{
	public static class XmlSettings
	{
		public static string WritablePath;
		public static bool AllowAllUsers;
		public static string Password;

		public static void Initialize()
		{
			try {
				string filepath = Path.Combine(MyInfo.SettingsPath, "Write.xml");
									   
			    Read(filepath);
			}
            catch (Exception e) {
                Debug.Log("Write Load Settings: {0}", e.Message);
            }
			if (WritablePath == null)
                WritablePath = MyInfo.SharedPaths[0];
		}
		
		public static void Save()
		{
			try {
				Write(Path.Combine(MyInfo.SettingsPath, "Write.xml"));
			}
			catch (Exception e) {
				Debug.Log("Write Save Settings: {0}", e.Message);
			}
		}
		
		/// <summary>
		/// Scans every element: password supplies the allow-all and md5 attributes, and path
		/// supplies its text. Other elements are ignored.
		/// </summary>
		private static void Read(string filename)
		{
			XmlTextReader xml = new XmlTextReader(filename);
			xml.XmlResolver = null;
			while (xml.Read()) {
				if (xml.NodeType == XmlNodeType.Element) {
					if (xml.Name == "password") {
						if (xml.HasAttributes) {
							for (int i = 0; i < xml.AttributeCount; ++i) {
								xml.MoveToAttribute(i);
								if (xml.Name == "allow-all")
									AllowAllUsers = Boolean.Parse(xml.Value);
								else if (xml.Name == "md5")
									Password = xml.Value;
							}
						}
					}
					else if (xml.Name == "path") {
						WritablePath = xml.ReadString();
					}
				}
			}
            xml.Close();
		}
		
		private static void Write(string filename)
		{
			// Writes the shape Read expects: a write-settings root holding a password element with
			// allow-all and md5 attributes, then a path element with the folder as text. The file
			// is rewritten on each save.
			XmlTextWriter xml = new XmlTextWriter(filename, System.Text.Encoding.UTF8);
			xml.Formatting = Formatting.Indented;
			xml.WriteStartElement("write-settings");
			
			xml.WriteStartElement("password");
			xml.WriteStartAttribute("allow-all");
			xml.WriteString(AllowAllUsers.ToString());
			xml.WriteEndAttribute();
			
			xml.WriteStartAttribute("md5");
			xml.WriteString(Password);
    		xml.WriteEndAttribute();
			xml.WriteEndElement();
			
			/* path */
			xml.WriteStartElement("path");
			xml.WriteString(WritablePath);
			xml.WriteEndElement();
			
			xml.WriteEndElement();
			xml.Close();
		}
		
	} /* class */
} /* namespace */
