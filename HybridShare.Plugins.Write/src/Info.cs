/*
 * Describes the Write plugin to the plugin host: its authors, version, name, web address and load
 * priority.
 */
using HybridShare.PluginLib;

namespace HybridShare.Plugins.Write
{
	public class Info: PluginInfo
	{
		public Info()
		{
			this.authors = new string[] { "Zenlenor Dorbevik" };
			this.version = "1.2.0";
			this.name = "Write";
			this.web = "http://hybrid-share.example";
		   
			this.priority = 0;
		}
	} /* class */
} /* namespace */
