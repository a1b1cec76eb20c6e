// Stand-in for HybridShare's windows and dialogs (see README): the members the plug-ins call, as plain
// Gtk# 2 widgets.
using System;
using System.Collections;
using System.IO;
using Gtk;
using Niry;
using Niry.GUI.Gtk2;
using HybridShare.GUI.Base;
using HybridShare.Protocol;

namespace HybridShare.GUI
{
	public delegate void SendFileHandler(object obj, object info, string path);

	// Named pixbufs; a name with no art gives a blank placeholder
	public static class StockIcons
	{
		private static Hashtable images = new Hashtable();
		private static IconFactory factory;

		public static void AddToStock(string name, Gdk.Pixbuf pixbuf)
		{
			if (factory == null) {
				factory = new IconFactory();
				factory.AddDefault();
			}
			factory.Add(name, new IconSet(pixbuf));
		}

		public static void AddToStockImages(string name, Gdk.Pixbuf pixbuf)
		{
			images[name] = pixbuf;
		}

		public static Gdk.Pixbuf GetPixbuf(string name, int size)
		{
			Gdk.Pixbuf pixbuf = (name != null) ? images[name] as Gdk.Pixbuf : null;
			if (pixbuf != null)
				return pixbuf.ScaleSimple(size, size, Gdk.InterpType.Bilinear);
			pixbuf = new Gdk.Pixbuf(Gdk.Colorspace.Rgb, true, 8, size, size);
			pixbuf.Fill(0);
			return pixbuf;
		}

		public static Gdk.Pixbuf GetPixbuf(string name)
		{
			return GetPixbuf(name, 48);
		}

		public static Gdk.Pixbuf GetMenuPixbuf(string name)
		{
			return GetPixbuf(name, 16);
		}

		public static Image GetImage(string name, int size)
		{
			return new Image(GetPixbuf(name, size));
		}

		public static Gdk.Pixbuf GetFileIconPixbuf(string name)
		{
			return GetPixbuf(name);
		}

		public static Gdk.Pixbuf GetFileIconPixbuf(string name, int size)
		{
			return GetPixbuf(name, size);
		}
	}

	public class MenuManager : UIManager
	{
		public MenuManager(string ui, ActionEntry[] entries)
		{
			AddMenus(ui, entries);
		}

		public void AddMenus(string ui, ActionEntry[] entries)
		{
			ActionGroup group = new ActionGroup("Actions");
			group.Add(entries);
			InsertActionGroup(group, 0);
			AddUiFromString(ui);
		}

		// Does nothing for a path not merged yet
		public void SetSensitive(string path, bool sensitive)
		{
			Gtk.Action action = GetAction(path);
			if (action != null)
				action.Sensitive = sensitive;
		}
	}

	public class Window : Gtk.Window
	{
		public MenuManager Menu;
		public NotebookViewer NotebookViewer = new NotebookViewer();

		public Window() : base("Hybrid Share")
		{
			Menu = new MenuManager("<ui><menubar name='MenuBar'><menu action='FileMenu'>" +
				"<menuitem action='Preferences'/><menuitem action='Quit'/></menu><menu action='ToolMenu'/>" +
				"</menubar><toolbar name='ToolBar'/></ui>", new ActionEntry[] {
					new ActionEntry("FileMenu", null, "_File", null, null, null),
					new ActionEntry("ToolMenu", null, "_Tool", null, null, null),
					new ActionEntry("Preferences", Stock.Preferences, null, null, null, delegate {
						Dialogs.Preferences dialog = new Dialogs.Preferences();
						dialog.Run();
						dialog.Destroy();
					}),
					new ActionEntry("Quit", Stock.Quit, null, "<control>Q", null, delegate { Application.Quit(); }) });
			AddAccelGroup(Menu.AccelGroup);

			VBox vbox = new VBox(false, 0);
			vbox.PackStart(Menu.GetWidget("/MenuBar"), false, false, 0);
			vbox.PackStart(Menu.GetWidget("/ToolBar"), false, false, 0);
			vbox.PackStart(NotebookViewer, true, true, 0);
			Add(vbox);
			SetDefaultSize(760, 520);
			DeleteEvent += delegate { Application.Quit(); };
		}

		public NetworkViewer NetworkViewer {
			get { return NotebookViewer.NetworkViewer; }
		}
	}

	public class NotebookViewer : Notebook
	{
		public NetworkViewer NetworkViewer = new NetworkViewer();
		public event ObjectEventHandler TabRemoved;

		public NotebookViewer()
		{
			NetworkViewer.ShowAll();
			AppendPage(NetworkViewer, new Label("Network"));
		}

		// A tab showing the image, the label and a close button
		public void AppendCustom(Widget page, string label, Image image)
		{
			HBox tab = new HBox(false, 2);
			tab.PackStart(image, false, false, 0);
			tab.PackStart(new Label(label), false, false, 0);
			Button close = new Button(new Image(Stock.Close, IconSize.Menu));
			close.Relief = ReliefStyle.None;
			close.Clicked += delegate { RemoveCustom(page); };
			tab.PackStart(close, false, false, 0);
			tab.ShowAll();
			page.ShowAll();
			AppendPage(page, tab);
		}

		public void RemoveCustom(Widget page)
		{
			if (PageNum(page) < 0)
				return;
			RemovePage(PageNum(page));
			if (TabRemoved != null)
				TabRemoved(this, page);
		}

		public void SetCurrentPage(Widget page)
		{
			CurrentPage = PageNum(page);
		}
	}

	// Group rows (no UserInfo) and user rows
	public class NetworkStore : ListStore
	{
		public NetworkStore() : base(typeof(string), typeof(Gdk.Pixbuf), typeof(UserInfo))
		{
		}

		public bool IsGroup(TreePath path)
		{
			return GetUserInfo(path) == null;
		}

		public UserInfo GetUserInfo(TreePath path)
		{
			TreeIter iter;
			GetIter(out iter, path);
			return (UserInfo) GetValue(iter, 2);
		}

		public string GetName(TreePath path)
		{
			TreeIter iter;
			GetIter(out iter, path);
			return (string) GetValue(iter, 0);
		}
	}

	public class NetworkViewer : Viewer
	{
		public NetworkStore Store = new NetworkStore();
		public event RightMenuHandler RightMenu;
		private Hashtable features = Hashtable.Synchronized(new Hashtable());

		public NetworkViewer()
		{
			iconView = new IconView(Store);
			iconView.TextColumn = 0;
			iconView.PixbufColumn = 1;
			iconView.ButtonPressEvent += OnButtonPress;
			Add(iconView);
		}

		// Adds the user (after its group, added when missing) or shows it again by its name
		internal void SetUser(UserInfo userInfo)
		{
			string group = GetUserGroup(userInfo);
			TreeIter groupIter = TreeIter.Zero, iter;
			for (bool ok = Store.GetIterFirst(out iter); ok; ok = Store.IterNext(ref iter)) {
				UserInfo rowUser = (UserInfo) Store.GetValue(iter, 2);
				if (rowUser == null && (string) Store.GetValue(iter, 0) == group)
					groupIter = iter;
				if (rowUser != null && rowUser.Name == userInfo.Name)
					break;
			}
			if (!Store.IterIsValid(iter)) {
				if (groupIter.Equals(TreeIter.Zero))
					groupIter = Store.AppendValues(group, StockIcons.GetPixbuf("Directory"), null);
				iter = Store.InsertAfter(groupIter);
			}
			Store.SetValue(iter, 0, userInfo.IsOnline ? userInfo.Name : userInfo.Name + " (offline)");
			Store.SetValue(iter, 1, StockIcons.GetPixbuf(userInfo.IsOnline ? "MyFolderOnline" : "MyFolderOffline"));
			Store.SetValue(iter, 2, userInfo);
		}

		// The users of group, of every group when it is null
		public UserInfo[] GetUsersOfGroup(string group)
		{
			ArrayList users = new ArrayList();
			foreach (object[] row in Store) {
				UserInfo userInfo = row[2] as UserInfo;
				if (userInfo != null && (group == null || GetUserGroup(userInfo) == group))
					users.Add(userInfo);
			}
			return (UserInfo[]) users.ToArray(typeof(UserInfo));
		}

		// The group HYBRIDSHARE_GROUPS names for the user ("Work=dave,erin Family=bob"), else "Friends"
		public string GetUserGroup(UserInfo userInfo)
		{
			string groups = Environment.GetEnvironmentVariable("HYBRIDSHARE_GROUPS") ?? "";
			foreach (string group in groups.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
				string[] nameUsers = group.Split('=');
				if (Array.IndexOf(nameUsers[1].Split(','), userInfo.Name) >= 0)
					return nameUsers[0];
			}
			return "Friends";
		}

		public bool HasGroupFeature(string group, string feature)
		{
			ArrayList list = features[group] as ArrayList;
			return list != null && list.Contains(feature);
		}

		public void AddGroupFeature(string group, string feature)
		{
			if (!HasGroupFeature(group, feature)) {
				if (features[group] == null)
					features[group] = ArrayList.Synchronized(new ArrayList());
				((ArrayList) features[group]).Add(feature);
			}
		}

		public void RemoveGroupFeature(string group, string feature)
		{
			if (features[group] != null)
				((ArrayList) features[group]).Remove(feature);
		}

		[GLib.ConnectBefore]
		private void OnButtonPress(object sender, ButtonPressEventArgs args)
		{
			if (args.Event.Button != 3)
				return;
			TreePath path = iconView.GetPathAtPos((int) args.Event.X, (int) args.Event.Y);
			if (path == null)
				return;
			iconView.UnselectAll();
			iconView.SelectPath(path);

			PopupMenu menu = new PopupMenu();
			UserInfo userInfo = Store.GetUserInfo(path);
			if (userInfo == null) {
				string group = Store.GetName(path);
				menu.AddImageItem("Group Settings", delegate {
					Dialogs.GroupSettings dialog = new Dialogs.GroupSettings(group);
					dialog.Run();
					dialog.Destroy();
				});
			} else if (userInfo.IsOnline) {
				menu.AddImageItem("Send File…", delegate { SendFile(userInfo); });
			}
			if (RightMenu != null)
				RightMenu(this, menu);
			menu.ShowAll();
			menu.Popup();
			args.RetVal = true;
		}

		private void SendFile(UserInfo userInfo)
		{
			FileChooserDialog dialog = new FileChooserDialog("Send File to " + userInfo.Name, null,
				FileChooserAction.Open, Stock.Cancel, ResponseType.Cancel, Stock.Open, ResponseType.Ok);
			if (dialog.Run() == (int) ResponseType.Ok && File.Exists(dialog.Filename))
				Cmd.SendFile(userInfo.Peer, dialog.Filename);
			dialog.Destroy();
		}
	}
}

namespace HybridShare.GUI.Base
{
	public delegate void RightMenuHandler(object sender, PopupMenu menu);

	public class Viewer : ScrolledWindow
	{
		protected IconView iconView;

		public Viewer() : base(null, null)
		{
			SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
		}

		public TreePath[] SelectedItems {
			get { return iconView.SelectedItems; }
		}
	}

	// The dialog named by name in the Glade file, with the [Widget] fields bound
	public class GladeDialog
	{
		protected Dialog dialog;

		public GladeDialog(string name, Glade.XML xml)
		{
			xml.Autoconnect(this);
			dialog = (Dialog) xml[name];
		}

		public int Run()
		{
			return dialog.Run();
		}

		public void Destroy()
		{
			dialog.Destroy();
		}
	}

	// The widget named by name in the Glade file, with the [Widget] fields bound
	public class GladePage : EventBox
	{
		public GladePage(string name, Glade.XML xml)
		{
			xml.Autoconnect(this);
			Add(xml[name]);
		}
	}
}

namespace HybridShare.GUI.Dialogs
{
	public delegate void MenuSelectedHandler(object sender, string menuName);

	public class Preferences : Dialog
	{
		public static event MenuSelectedHandler MenuSelected;
		private static ArrayList menus = new ArrayList();
		private HBox hbox = new HBox(false, 6);
		private Widget page;

		public static void AddMenu(Gdk.Pixbuf icon, string name)
		{
			menus.Add(new object[] { icon, name });
		}

		public Preferences() : base("Preferences", null, DialogFlags.Modal, Stock.Close, ResponseType.Close)
		{
			ListStore store = new ListStore(typeof(Gdk.Pixbuf), typeof(string));
			foreach (object[] menu in menus)
				store.AppendValues(menu);
			TreeView list = new TreeView(store);
			list.HeadersVisible = false;
			list.AppendColumn("", new CellRendererPixbuf(), "pixbuf", 0);
			list.AppendColumn("", new CellRendererText(), "text", 1);
			list.Selection.Changed += delegate {
				TreeIter iter;
				if (list.Selection.GetSelected(out iter) && MenuSelected != null)
					MenuSelected(this, (string) store.GetValue(iter, 1));
			};
			hbox.PackStart(list, false, false, 0);
			VBox.PackStart(hbox, true, true, 6);
			SetDefaultSize(520, 360);
			ShowAll();
		}

		public void SetPage(Widget widget)
		{
			if (page != null)
				hbox.Remove(page);
			page = widget;
			hbox.PackStart(page, true, true, 0);
			page.ShowAll();
		}
	}

	public class GroupSettings : Dialog
	{
		public static event BlankEventHandler Started;
		public string GroupName;
		public VBox VBoxAllowTo = new VBox(false, 2);

		public GroupSettings(string groupName) :
			base("Group Settings: " + groupName, null, DialogFlags.Modal, Stock.Close, ResponseType.Close)
		{
			GroupName = groupName;
			VBox.PackStart(new Label("Allow " + groupName + " to:"), false, false, 6);
			VBox.PackStart(VBoxAllowTo, true, true, 6);
			ShowAll();
			if (Started != null)
				Started(this);
		}
	}

	// Stands for the sign-in service: contacts nothing
	public static class ProgressDialog
	{
		public static bool CheckLogin(string username, string password, bool secureAuthentication)
		{
			if (Niry.Utils.TextUtils.IsEmpty(username) ||
			    (secureAuthentication && Niry.Utils.TextUtils.IsEmpty(password)))
				return false;
			MyInfo.GetInstance().Name = username;
			MyInfo.GetInstance().SecureAuthentication = secureAuthentication;
			return true;
		}
	}
}

namespace HybridShare.GUI.Dialogs.LoginDialog
{
	public class Login : Dialog
	{
		public MenuManager Menu;
		private ComboBoxEntry comboUser = new ComboBoxEntry(new string[0]);
		private Entry entryPassword = new Entry();
		private CheckButton checkRemember = new CheckButton("Remember password");
		private CheckButton checkSecure = new CheckButton("Secure authentication");

		public Login() : base("Hybrid Share Login", null, DialogFlags.Modal,
		                      Stock.Cancel, ResponseType.Cancel, Stock.Ok, ResponseType.Ok)
		{
			Menu = new MenuManager("<ui><menubar name='MenuBar'><menu action='FileMenu'/></menubar></ui>",
				new ActionEntry[] { new ActionEntry("FileMenu", null, "_File", null, null, null) });
			comboUser.Entry.Completion = new EntryCompletion();
			entryPassword.Visibility = false;
			entryPassword.ActivatesDefault = true;
			DefaultResponse = ResponseType.Ok;

			Table table = new Table(2, 2, false);
			table.Attach(new Label("User name:"), 0, 1, 0, 1);
			table.Attach(comboUser, 1, 2, 0, 1);
			table.Attach(new Label("Password:"), 0, 1, 1, 2);
			table.Attach(entryPassword, 1, 2, 1, 2);
			VBox.PackStart(Menu.GetWidget("/MenuBar"), false, false, 0);
			VBox.PackStart(table, false, false, 6);
			VBox.PackStart(checkRemember, false, false, 2);
			VBox.PackStart(checkSecure, false, false, 2);
			ShowAll();
		}

		public EntryCompletion UserNameCompletion {
			get { return comboUser.Entry.Completion; }
		}

		public event FocusInEventHandler PasswordFocusIn {
			add { entryPassword.FocusInEvent += value; }
			remove { entryPassword.FocusInEvent -= value; }
		}

		public void UserNameComboBoxAppend(string[] names)
		{
			if (names != null)
				foreach (string name in names)
					comboUser.AppendText(name);
		}

		public string Username {
			get { return comboUser.Entry.Text; }
		}

		public string Password {
			get { return entryPassword.Text; }
			set { entryPassword.Text = value ?? ""; }
		}

		public bool RememberPassword {
			get { return checkRemember.Active; }
		}

		public bool SecureAuthentication {
			get { return checkSecure.Active; }
		}
	}
}

namespace HybridShare.GUI.Glue
{
	public static class Dialogs
	{
		public static void MessageError(string title, string message)
		{
			MessageDialog dialog = new MessageDialog(null, DialogFlags.Modal, MessageType.Error,
			                                         ButtonsType.Ok, "{0}", message);
			dialog.Title = title;
			dialog.Run();
			dialog.Destroy();
		}

		// Downloads/relativePath, or another name asked for when that file exists (null: cancelled)
		public static string FileAlreadyInUse(string relativePath)
		{
			string path = Transfers.DownloadPath(relativePath);
			if (!File.Exists(path))
				return path;
			FileChooserDialog dialog = new FileChooserDialog("File already exists: save as", null,
				FileChooserAction.Save, Stock.Cancel, ResponseType.Cancel, Stock.Save, ResponseType.Ok);
			dialog.SetCurrentFolder(Path.GetDirectoryName(path));
			dialog.CurrentName = Path.GetFileName(path);
			string answer = (dialog.Run() == (int) ResponseType.Ok) ? dialog.Filename : null;
			dialog.Destroy();
			return answer;
		}
	}
}
