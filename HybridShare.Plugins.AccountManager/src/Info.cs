/*
 * Supplies the plugin's descriptive metadata and priority, all set in the constructor.
 */
using HybridShare.PluginLib;

namespace HybridShare.Plugins.AccountManager
{
	public class Info : PluginInfo
	{
		public Info()
		{
			authors = new string[] { "Jane Doe" };
			version = "1.2.0";
			name = "Account Manager";
			web = "http://plugin-site.example";
			priority = -25;
		}
	}
}
