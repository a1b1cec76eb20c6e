using System;
using System.Collections;
using Gtk;
using Niry.GUI.Gtk2;
using HybridShare.Protocol;

namespace HybridShare.Plugins.Search
{
	/// <summary>
	/// The options under the query: file type, size limit, and the group or user to ask ("Any":
	/// every group, or every online user of the group).
	/// </summary>
	public class MoreOptionsBar : HBox
	{
		/// <summary>
		/// GetFileType indexes this array by the combo row, so the order must match the rows.
		/// Finder compares these names with the first entry of each of its lists.
		/// </summary>
		public static readonly string [] FileTypes = { "Any", "Audio", "Document", "Executable", "Image", "Package", "Video" };

		private ComboBox comboType;
		private TextCombo comboSizeType;
		private SpinButton spinSize;
		private TextCombo comboSizeUnit;
		private TextCombo comboGroup;
		private TextCombo comboUser;
		private UserInfo [] users;

		public MoreOptionsBar () : base (false, 4)
		{
			// File types with the icons that Search registers
			ListStore types = new ListStore (typeof (Gdk.Pixbuf), typeof (string));
			foreach (string type in FileTypes)
				types.AppendValues (GUI.StockIcons.GetPixbuf (type, 16), type);
			comboType = new ComboBox (types);
			CellRenderer cell = new CellRendererPixbuf ();
			comboType.PackStart (cell, false);
			comboType.AddAttribute (cell, "pixbuf", 0);
			cell = new CellRendererText ();
			comboType.PackStart (cell, true);
			comboType.AddAttribute (cell, "text", 1);
			comboType.Active = 0;

			comboSizeType = NewCombo (new string [] { "Any", "At Least", "At Most" });
			spinSize = new SpinButton (0, 1000000, 1);
			comboSizeUnit = NewCombo (new string [] { "B", "KB", "MB", "GB" });

			// Groups of the Network viewer's users
			ArrayList groups = new ArrayList ();
			groups.Add ("Any");
			GUI.NetworkViewer networkViewer = PluginLib.PluginManager.IHybridShare.MainWindow.NetworkViewer;
			// A null group lists every user, as OnGroupChanged does for "Any". A group already
			// listed is skipped.
			foreach (UserInfo user in networkViewer.GetUsersOfGroup (null))
				if (!groups.Contains (networkViewer.GetUserGroup (user)))
					groups.Add (networkViewer.GetUserGroup (user));
			comboGroup = NewCombo ((string []) groups.ToArray (typeof (string)));
			comboUser = NewCombo (new string [0]);
			comboGroup.Changed += new EventHandler (OnGroupChanged);
			// Called once here to fill the user list before the first change of group.
			OnGroupChanged (null, null);

			PackStart (new Label ("Type:"), false, false, 0);
			PackStart (comboType, false, false, 0);
			PackStart (new Label ("Size:"), false, false, 0);
			PackStart (comboSizeType, false, false, 0);
			PackStart (spinSize, false, false, 0);
			PackStart (comboSizeUnit, false, false, 0);
			PackStart (new Label ("Group:"), false, false, 0);
			PackStart (comboGroup, false, false, 0);
			PackStart (new Label ("User:"), false, false, 0);
			PackStart (comboUser, false, false, 0);
		}

		public void SetDefaultUser (UserInfo userInfo)
		{
			GUI.NetworkViewer networkViewer = PluginLib.PluginManager.IHybridShare.MainWindow.NetworkViewer;
			comboGroup.SetActive (networkViewer.GetUserGroup (userInfo));
			// Row 0 is "Any", so the index is shifted by 1. A user not in the list gives -1 + 1 =
			// 0, which selects "Any".
			comboUser.Active = Array.IndexOf (users, userInfo) + 1;
		}

		public string GetFileType ()
		{
			return FileTypes [comboType.Active];
		}

		public string GetSizeType ()
		{
			return comboSizeType.GetActiveText ();
		}

		public string GetSizeUnit ()
		{
			return comboSizeUnit.GetActiveText ();
		}

		public long GetSize ()
		{
			// A whole number from 0 to 1000000. The unit is applied by the receiving Finder.
			return spinSize.ValueAsInt;
		}

		/// <summary>
		/// The chosen user, or null for "Any".
		/// </summary>
		public UserInfo GetUser ()
		{
			return (comboUser.Active > 0) ? users [comboUser.Active - 1] : null;
		}

		public string GetGroup ()
		{
			return comboGroup.GetActiveText ();
		}

		private TextCombo NewCombo (string [] texts)
		{
			TextCombo combo = new TextCombo ();
			combo.AppendText (texts);
			combo.Active = 0;
			return combo;
		}

		// The user list holds "Any" and the online users of the chosen group
		private void OnGroupChanged (object sender, EventArgs args)
		{
			GUI.NetworkViewer networkViewer = PluginLib.PluginManager.IHybridShare.MainWindow.NetworkViewer;
			string group = GetGroup ();
			ArrayList online = new ArrayList ();
			foreach (UserInfo user in networkViewer.GetUsersOfGroup (group == "Any" ? null : group))
				if (user.IsOnline)
					online.Add (user);
			// The order of users matches the combo rows from row 1 onward, which GetUser and
			// SetDefaultUser rely on.
			users = (UserInfo []) online.ToArray (typeof (UserInfo));

			((ListStore) comboUser.Model).Clear ();
			comboUser.AppendText ("Any");
			foreach (UserInfo user in users)
				comboUser.AppendText (user.Name);
			comboUser.Active = 0;
		}
	}
}
