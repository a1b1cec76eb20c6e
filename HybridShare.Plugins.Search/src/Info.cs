using HybridShare.PluginLib;

namespace HybridShare.Plugins.Search
{
	/// <summary>
	/// Fixed descriptive data for the Search plugin.
	/// </summary>
	public class Info : PluginInfo
	{
		public Info ()
		{
			authors = new string[] { "Jane Doe" };
			version = "1.2.0";
			name = "Search";
			web = "http://plugin-site.example";
			priority = 0;
		}
	}
}
