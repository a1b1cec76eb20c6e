/*
 * Shows a SearchStore in an IconView with names and icons and allows multiple selection. The
 * store's FileAdded and DirectoryAdded events are re-raised as this viewer's own events. A right
 * mouse click with a selection opens a popup holding Save plus any items added by RightMenu
 * subscribers. Save raises SaveFile with the user and remote path of each selected file, and
 * SearchUI turns that into a download.
 */
using System;
using System.IO;

using Gtk;
using Niry.GUI.Gtk2;
using HybridShare.Protocol;

namespace HybridShare.Plugins.Search
{
	public class SearchViewer : HybridShare.GUI.Base.Viewer
	{
		protected DirectoryInfo currentDirectory;
		protected SearchStore store;

		public event Niry.ObjectEventHandler DirectoryAdded;
		public event Niry.ObjectEventHandler FileAdded;

		public event HybridShare.GUI.Base.RightMenuHandler RightMenu;
		public event HybridShare.GUI.SendFileHandler SaveFile;

		public SearchViewer ()
		{
			store = new SearchStore ();
			store.DirectoryAdded += new Niry.ObjectEventHandler (OnStoreDirAdded);
			store.FileAdded += new Niry.ObjectEventHandler (OnStoreFileAdded);

			// iconView is a field inherited from the Viewer base class.
			iconView = new IconView (store);
			iconView.TextColumn = SearchStore.COL_NAME;
			iconView.PixbufColumn = SearchStore.COL_PIXBUF;
			iconView.SelectionMode = Gtk.SelectionMode.Multiple;

			iconView.ItemActivated += new ItemActivatedHandler (OnItemActivated);
			iconView.ButtonPressEvent += new ButtonPressEventHandler (OnItemClicked);

			this.Add (iconView);
		}

		~SearchViewer ()
		{
			store.DirectoryAdded -= new Niry.ObjectEventHandler (OnStoreDirAdded);
			store.FileAdded -= new Niry.ObjectEventHandler (OnStoreFileAdded);
			iconView.ItemActivated -= new ItemActivatedHandler (OnItemActivated);
			iconView.ButtonPressEvent -= new ButtonPressEventHandler (OnItemClicked);
		}

		public SearchStore Store { get { return store; } }


		protected void OnItemActivated (object sender, ItemActivatedArgs args)
		{
			bool isDir = store.GetIsDirectory (args.Path);
			if (isDir) {
				Console.WriteLine ("TODO: SearchViewer, Open User Directory");
			}
		}

		protected void OnItemClicked (object sender, ButtonPressEventArgs args)
		{
			/// Nothing Selected
			if (iconView.SelectedItems.Length <= 0)
				return;

			/// Not Mouse Click
			if (args.Event.Device.Source != Gdk.InputSource.Mouse)
				return;

			/// Right Button
			if (args.Event.Button == 3) {
				// Reached only for button 3 from a mouse device with at least one item selected.
				// Save is added first, then any items from RightMenu subscribers.
				PopupMenu menu = new PopupMenu ();

				menu.AddImageItem (Gtk.Stock.Save, new EventHandler (OnFileSave));
				if (this.RightMenu != null)
					RightMenu (this, menu);

				menu.Popup ();
				menu.ShowAll ();
			}

		}

		/// <summary>
		/// Re-raises the event with this viewer as sender; arg is the new row's TreeIter from the
		/// store.
		/// </summary>
		protected void OnStoreFileAdded (object sender, object arg)
		{
			if (FileAdded != null)
				FileAdded (this, arg);
		}

		protected void OnStoreDirAdded (object sender, object arg)
		{
			if (DirectoryAdded != null)
				DirectoryAdded (this, arg);
		}


		protected void OnFileSave (object sender, EventArgs args)
		{
			// Raises SaveFile once for each selected file; selected directories do not raise it.
			foreach (Gtk.TreePath path in iconView.SelectedItems) {
				UserInfo userInfo = store.GetUserInfo (path);
				string filePath = store.GetFilePath (path);

				if (!store.GetIsDirectory (path)) {
					if (SaveFile != null)
						SaveFile (this, userInfo, filePath);
				} else {
					Console.WriteLine ("TODO, Save Directory: SearchViewer");
				}
			}
		}
	}
}
