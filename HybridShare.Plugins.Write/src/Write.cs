/*
 * Plugin entry point that wires write access into the main application. The constructor registers
 * the Disk icon, and Initialize only waits for the main window to start. At that point settings
 * are loaded, NetworkManager starts, and hooks go into the preferences dialog, the network
 * viewer's right-click menu and the group settings dialog. Checking Write on a peer asks for its
 * password and sends a login, and unchecking sends a logout.
 */
using System;

using Gtk;
using Glade;
using Gdk;

using Niry.Utils;
using Niry.Network;
using Niry.GUI.Gtk2;

using HybridShare.PluginLib;
using HybridShare.GUI;
using HybridShare.GUI.Base;
using HybridShare.GUI.Glue;
using HybridShare.Protocol;

namespace HybridShare.Plugins.Write
{	
	public class Write: Plugin
	{
		private IHybridShare hybridShare;
		
		#region Constructor
		public Write()
		{
			this.pluginInfo = new Info();
			
			// Registered under the Disk stock name, which PasswordDialog and the Write Access
			// preferences entry look up.
			Gdk.Pixbuf pixbuf = new Gdk.Pixbuf(null, "Disk.png");
			
			StockIcons.AddToStock("Disk", pixbuf);
			StockIcons.AddToStockImages("Disk", pixbuf);
		}
		#endregion
		
		#region Initialize
		public override void Initialize(IHybridShare iHybridShare)
		{
			this.hybridShare = iHybridShare;
			this.hybridShare.MainWindowStarted += OnMainWindowStarted;
		}
		
		public override void Uninitialize()
		{
		}
		
		private void OnMainWindowStarted(object sender)
		{
			// Settings must be loaded before NetworkManager starts, since its login and file
			// handlers read them.
			XmlSettings.Initialize();
			NetworkManager.Initialize();
			
			/* hook to settings */
			Pixbuf pix = StockIcons.GetMenuPixbuf("Disk");
			HybridShare.GUI.Dialogs.Preferences.AddMenu(pix, "Write Access");
			HybridShare.GUI.Dialogs.Preferences.MenuSelected += OnSettingsMenuSelected;
			
			/* hook to network viewer */
			NetworkViewer viewer = this.hybridShare.MainWindow.NetworkViewer;
			viewer.RightMenu += OnInsertNetworkRightMenu;
			
			HybridShare.GUI.Dialogs.GroupSettings.Started += OnGroupSettings;
		}
		#endregion
		
		#region Preferences
		private void OnSettingsMenuSelected(object sender, string menuName)
		{
                  HybridShare.GUI.Dialogs.Preferences window = sender as HybridShare.GUI.Dialogs.Preferences;
                  if (menuName == "Write Access")
                  {
                    SettingsPage page = new SettingsPage();
                    window.SetPage(page);
                  }
                }
		#endregion
		
		#region GroupSettings
		private void OnGroupSettings(object sender)
		{
			// The checkbox is built inside Application.Invoke, so the dialog's widgets change on
			// the GTK thread. It starts checked when the group already has the write feature.
			Gtk.Application.Invoke(delegate {
				HybridShare.GUI.Dialogs.GroupSettings window = sender 
					as HybridShare.GUI.Dialogs.GroupSettings;
					
				NetworkViewer viewer = this.hybridShare.MainWindow.NetworkViewer;
				
				Gtk.CheckButton checkWrite = new Gtk.CheckButton("Write");
				checkWrite.Active = viewer.HasGroupFeature(window.GroupName, "write");
				checkWrite.Toggled += OnGroupCanWrite;
				
				window.VBoxAllowTo.PackStart(checkWrite, false, false, 2);
				window.VBoxAllowTo.ShowAll();
			});
		}
		
		private void OnGroupCanWrite(object sender, EventArgs args)
		{
			NetworkViewer viewer = this.hybridShare.MainWindow.NetworkViewer;
			// The group to change comes from the first selected row of the network viewer. Nothing
			// happens when no row is selected or that row is not a group.
			if (viewer.SelectedItems.Length <= 0)
				return;
			if (!viewer.Store.IsGroup(viewer.SelectedItems[0]))
				return;
			
			string groupName = viewer.Store.GetName(viewer.SelectedItems[0]);
			
			CheckButton check = sender as CheckButton;
			if (check.Active)
				Dispatch.Run(delegate {
					viewer.AddGroupFeature(groupName, "write");
				});
			else
				Dispatch.Run(delegate {
					viewer.RemoveGroupFeature(groupName, "write");
				});
		}
		#endregion
		
		#region NetworkViewer
		private void OnInsertNetworkRightMenu(object sender,
			Niry.GUI.Gtk2.PopupMenu menu)
		{
			NetworkViewer viewer = sender as NetworkViewer;
			
			// One Write item is added for each selected online user, skipping groups. It shows as
			// checked when this node already holds write access to that peer.
			foreach (TreePath path in viewer.SelectedItems)
			{
				if (viewer.Store.IsGroup(path))
					continue;
				
				UserInfo userInfo = viewer.Store.GetUserInfo(path);
				
				if (!userInfo.IsOnline)
					continue;
				
				bool active = NetworkManager.WriteAccess.Contains(userInfo.Peer);
				ExtCheckMenuItem item = new ExtCheckMenuItem("Write", active, userInfo);
				
				menu.AddItem(item, OnWriteRightMenu);
			}
		}
		
		private void OnWriteRightMenu(object sender, EventArgs args)
		{
			ExtCheckMenuItem item = sender as ExtCheckMenuItem;
			UserInfo userInfo = item.ExtraData as UserInfo;
			// Active already holds the new toggled state: checked asks for access, and unchecked
			// gives it up. Cancelling the dialog sends nothing.
			if (item.Active)
			{
				PasswordDialog dialog = new PasswordDialog(userInfo);
				
				if ((ResponseType)dialog.Run() != Gtk.ResponseType.Ok)
				{
					dialog.Destroy();
					return;
				}
				
				string password = dialog.Password;
				
				dialog.Destroy();
				
				// The password is read before the dialog is destroyed, and the send runs through
				// Dispatch.Run rather than inside the menu handler.
				Dispatch.Run(delegate {
					NetworkManager.SendLogin(userInfo.Peer, password);
					});
			}
			else
			{
				Dispatch.Run(delegate {
					NetworkManager.SendLogout(userInfo.Peer);
					});
			}
		}
		#endregion
	} /* class */
} /* namespace */
