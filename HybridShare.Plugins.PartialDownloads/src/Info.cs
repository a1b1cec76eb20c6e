using HybridShare.PluginLib;

namespace HybridShare.Plugins.PartialDownloads
{
	/// <summary>
	/// Plugin details handed to the host through pluginInfo.
	/// </summary>
	public class Info : PluginInfo
	{
		public Info ()
		{
			authors = new string[] { "Jane Doe" };
			version = "1.2.0";
			name = "Partial Downloads";
			web = "http://plugin-site.example";
			priority = 0;
		}
	}
}
