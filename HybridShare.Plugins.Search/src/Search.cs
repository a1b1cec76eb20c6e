/*
 * Adds file search to the host program as a plugin, wiring the menus, the network viewer and
 * incoming protocol commands to SearchManager. The constructor registers the plugin's icons from
 * resources embedded in this assembly. Initialize keeps the host interface and subscribes to host
 * and CmdManager events. When the main window starts, a Search action is added to the Tools menu
 * and the toolbar, and a per-user Search entry is added to the network viewer's right-click menu.
 * When protocol commands are added, SearchManager is initialized and incoming commands whose tag
 * begins with "search" are handed to it on the GTK main loop.
 */
using System;
using System.Reflection;

using Niry;
using Niry.Network;
using Niry.GUI.Gtk2;
using HybridShare.Protocol;

namespace HybridShare.Plugins.Search
{
	public class Search : PluginLib.Plugin
	{
		/// <summary>
		/// Set only by Initialize, and every handler below dereferences it, so no handler may run
		/// before Initialize.
		/// </summary>
		PluginLib.IHybridShare hybridShare;

		public Search ()
		{
			pluginInfo = new Info ();

			// Initialize Stock Icons
			Gdk.Pixbuf pixbuf = new Gdk.Pixbuf (Assembly.GetExecutingAssembly (), "Search.png");
			// "Search" is registered both as a stock icon and as a stock image, so the toolbar
			// action and the search tab's Gtk.Image can both use the "Search" id.
			GUI.StockIcons.AddToStock ("Search", pixbuf);
			GUI.StockIcons.AddToStockImages ("Search", pixbuf);

			// The file-type pixbufs from here on are registered only as stock images, under the
			// type names "Any", "Audio" and so on.
			pixbuf = new Gdk.Pixbuf (Assembly.GetExecutingAssembly (), "TypeAny.png");
			GUI.StockIcons.AddToStockImages ("Any", pixbuf);

			pixbuf = new Gdk.Pixbuf (Assembly.GetExecutingAssembly (), "TypeAudio.png");
			GUI.StockIcons.AddToStockImages ("Audio", pixbuf);

			pixbuf = new Gdk.Pixbuf (Assembly.GetExecutingAssembly (), "TypeDocument.png");
			GUI.StockIcons.AddToStockImages ("Document", pixbuf);

			pixbuf = new Gdk.Pixbuf (Assembly.GetExecutingAssembly (), "TypeExecutable.png");
			GUI.StockIcons.AddToStockImages ("Executable", pixbuf);

			pixbuf = new Gdk.Pixbuf (Assembly.GetExecutingAssembly (), "TypeImage.png");
			GUI.StockIcons.AddToStockImages ("Image", pixbuf);

			pixbuf = new Gdk.Pixbuf (Assembly.GetExecutingAssembly (), "TypePackage.png");
			GUI.StockIcons.AddToStockImages ("Package", pixbuf);

			pixbuf = new Gdk.Pixbuf (Assembly.GetExecutingAssembly (), "TypeVideo.png");
			GUI.StockIcons.AddToStockImages ("Video", pixbuf);
		}

		public override void Initialize (PluginLib.IHybridShare iHybridShare)
		{
			hybridShare = iHybridShare;
			hybridShare.MainWindowStarted += new BlankEventHandler (OnMainWindowStarted);
			CmdManager.AddProtocolEvent += new SetProtocolEventHandler (OnAddProtocolCmds);
			CmdManager.DelProtocolEvent += new SetProtocolEventHandler (OnDelProtocolCmds);
		}

		public override void Uninitialize ()
		{
		}

		private void OnMainWindowStarted (object sender)
		{
			// The menu and viewer setup runs through Application.Invoke, so it happens on the GTK
			// main loop after this handler returns.
			Gtk.Application.Invoke (delegate {
				InitializeMenu ();
				// The Search action starts enabled only if P2PManager is already listening;
				// otherwise OnAddProtocolCmds enables it later.
				SetSensitiveSearchMenu (P2PManager.IsListening ());

				GUI.NetworkViewer networkViewer = hybridShare.MainWindow.NotebookViewer.NetworkViewer;
				networkViewer.RightMenu += new GUI.Base.RightMenuHandler (OnInsertNetworkRightMenu);
			});
		}


		private void OnAddProtocolCmds (P2PManager p2pManager)
		{
			SearchManager.Initialize (hybridShare);
			CmdManager.UnknownEvent += new ProtocolHandler (OnUnknownEvent);
			SetSensitiveSearchMenu (true);
		}

		private void OnDelProtocolCmds (P2PManager p2pManager)
		{
			// SetSensitiveSearchMenu dereferences MainWindow, so it is skipped when there is no
			// main window.
			if (hybridShare.MainWindow != null)
				SetSensitiveSearchMenu (false);
			// Removing a newly created delegate works because delegates compare equal by target
			// and method.
			CmdManager.UnknownEvent -= new ProtocolHandler (OnUnknownEvent);
			SearchManager.Uninitialize ();
		}

		private void OnUnknownEvent (PeerSocket peer, XmlRequest xml)
		{
			// Commands meant for other handlers are ignored; this prefix test also lets
			// "search-result" and "search-stop" through.
			if (!xml.FirstTag.StartsWith ("search"))
				return;

			Gtk.Application.Invoke (delegate {
				uint id;
				// A missing or non-numeric id drops the request, and so does a negative one such
				// as "-1", because the id is parsed as an unsigned 32-bit value.
				if (!UInt32.TryParse (xml.Attributes["id"] as string, out id))
					return;
				// A tag that only starts with "search", such as "searchx", matches none of these
				// branches and is ignored.
				if (xml.FirstTag == "search")
					SearchManager.Search (peer, id, xml);
				else if (xml.FirstTag == "search-result")
					SearchManager.SearchResult (peer, id, xml);
				else if (xml.FirstTag == "search-stop")
					SearchManager.SearchStop (peer, id);
			});
		}

		private void OnSearch (object sender, EventArgs args)
		{
			SearchManager.AddSearchTab ();
		}

		private void OnSearchRightMenu (object sender, EventArgs args)
		{
			// ExtraData holds the UserInfo that OnInsertNetworkRightMenu attached to this item.
			ExtMenuItem extMenuItem = sender as ExtMenuItem;
			UserInfo userInfo = extMenuItem.ExtraData as UserInfo;

			SearchManager.AddSearchTab (userInfo);
		}


		private void InitializeMenu ()
		{
			Gtk.ActionEntry [] actions =
				new Gtk.ActionEntry [] { new Gtk.ActionEntry ("Search", "Search", "Search", null, "Search", new EventHandler (OnSearch)) };

			// The Search action is merged into the existing ToolMenu and ToolBar;
			// SetSensitiveSearchMenu's paths "/MenuBar/ToolMenu/Search" and "/ToolBar/Search"
			// depend on these names.
			string actionsXml =
				@"<ui>
					<menubar name='MenuBar'>
						<menu action='ToolMenu'>
							<menuitem action='Search' />
						</menu>
					</menubar>
					<toolbar name='ToolBar'>
						<toolitem action='Search'/>
					</toolbar></ui>";

			hybridShare.MainWindow.Menu.AddMenus (actionsXml, actions);
		}

		private void SetSensitiveSearchMenu (bool sensitive)
		{
			hybridShare.MainWindow.Menu.SetSensitive ("/MenuBar/ToolMenu/Search", sensitive);
			hybridShare.MainWindow.Menu.SetSensitive ("/ToolBar/Search", sensitive);
		}

		private void OnInsertNetworkRightMenu (object sender, PopupMenu menu)
		{
			GUI.NetworkViewer networkViewer = sender as GUI.NetworkViewer;

			// Adds one Search item for each selected row that is an online user and skips group
			// rows, so selecting three online users adds three items, each carrying its own user.
			foreach (Gtk.TreePath path in networkViewer.SelectedItems) {
				if (networkViewer.Store.IsGroup (path))
					continue;
				UserInfo userInfo = networkViewer.Store.GetUserInfo (path);
				if (!userInfo.IsOnline)
					continue;

				ExtMenuItem extMenuItem = new ExtMenuItem ("Search", "Search", userInfo);
				menu.AddItem (extMenuItem, new EventHandler (OnSearchRightMenu));
			}
		}
	}
}
