using Niry;
using HybridShare.GUI;
using HybridShare.PluginLib;

namespace HybridShare.Plugins.PartialDownloads
{
	/// <summary>
	/// Shows the transfers pane as a Transfers tab once the main window starts.
	/// </summary>
	public class PartialDownloads : Plugin
	{
		IHybridShare hybridShare;

		public PartialDownloads ()
		{
			pluginInfo = new Info ();
		}

		public override void Initialize (IHybridShare iHybridShare)
		{
			hybridShare = iHybridShare;
			// The tab is built only once the main window starts, because it goes into that
			// window's notebook.
			hybridShare.MainWindowStarted += new BlankEventHandler (OnMainWindowStarted);
		}

		public override void Uninitialize ()
		{
			// Unhooks the transfer events, but the Transfers tab stays in the window.
			TransfersManager.Uninitialize ();
		}

		void OnMainWindowStarted (object sender)
		{
			TransfersPaned transfersPaned = new TransfersPaned ();
			Gtk.Image image = new Gtk.Image (Gtk.Stock.Network, Gtk.IconSize.Menu);
			hybridShare.MainWindow.NotebookViewer.AppendCustom (transfersPaned, "Transfers", image);
			TransfersManager.Initialize (transfersPaned);
		}
	}
}
