/*
 * Keeps one row per search result in a ListStore: the remote path, the display name, an icon, the
 * owning user and a directory flag. Rows enter through AddFile and AddDirectory, which raise
 * FileAdded or DirectoryAdded with the new TreeIter. The name column sorts directories before
 * files. GetIter finds a row by scanning the whole model with Foreach, passing the search key
 * through instance fields that are set only during the scan.
 */
using System;
using Gdk;
using Gtk;
using Niry;
using Niry.Utils;
using HybridShare.GUI;
using HybridShare.Protocol;

namespace HybridShare.Plugins.Search
{
	public class SearchStore : ListStore
	{
		/// <summary>
		/// These indexes must match the order of the column types passed to the base constructor.
		/// </summary>
		public const int COL_PATH = 0;
		public const int COL_NAME = 1;
		public const int COL_PIXBUF = 2;
		public const int COL_USER_INFO = 3;
		public const int COL_IS_DIRECTORY = 4;

		/// <summary>
		/// fIter, fUser and fPath are scratch fields for GetIter and mean something only while its
		/// Foreach runs.
		/// </summary>
		private TreeIter fIter;
		private UserInfo fUser;
		private string fPath;

		public event ObjectEventHandler DirectoryAdded;
		public event ObjectEventHandler FileAdded;

		public SearchStore () :
			base (typeof (string), typeof (string), typeof (Gdk.Pixbuf), typeof (UserInfo), typeof (bool))
		{
			fIter = TreeIter.Zero;

			SetSortColumnId (COL_NAME, SortType.Ascending);
			// Sorting on COL_NAME uses StoreSortFunc instead of the default comparison.
			SetSortFunc (COL_NAME, new TreeIterCompareFunc (StoreSortFunc));
		}

		public void AddFile (UserInfo userInfo, string path)
		{
			// FileInfo only splits name and extension from the remote path string. Its constructor
			// throws on a path that isn't a legal local path (blank, or with invalid characters),
			// and such a result is dropped.
			System.IO.FileInfo fileInfo;
			try {
				// FileInfo only splits the name and extension out of the remote path string; no
				// local file is touched.
				fileInfo = new System.IO.FileInfo (path);
			} catch (ArgumentException) {
				return;
			}
			// Derives the icon type name from the extension, or null when there is none.
			string typeName = GetIconTypeName (fileInfo);
			Gdk.Pixbuf pixbuf = StockIcons.GetFileIconPixbuf (typeName);

			// Name is the last path segment, so "/music/song.mp3" shows as "song.mp3" while the
			// full path is kept in COL_PATH.
			TreeIter iter = AppendValues (path, fileInfo.Name, pixbuf, userInfo, false);
			if (FileAdded != null)
				FileAdded (this, iter);
		}

		public void AddDirectory (UserInfo userInfo, string path)
		{
			System.IO.DirectoryInfo dirInfo;
			try {
				dirInfo = new System.IO.DirectoryInfo (path);
			} catch (ArgumentException) {
				return;
			}
			Gdk.Pixbuf pixbuf = StockIcons.GetPixbuf ("Directory");

			TreeIter iter = AppendValues (path, dirInfo.Name, pixbuf, userInfo, true);
			if (DirectoryAdded != null)
				DirectoryAdded (this, iter);
		}

		public void Remove (UserInfo userInfo, string path)
		{
			// Finds the row by a full scan of the model, matching both path and user.
			TreeIter iter = GetIter (userInfo, path);
			Remove (ref iter);
		}

		public TreeIter GetIter (UserInfo userInfo, string path)
		{
			fPath = path;
			fUser = userInfo;
			// Resets fIter so that a scan that finds nothing returns TreeIter.Zero.
			fIter = TreeIter.Zero;
			Foreach (new TreeModelForeachFunc (GetIterForeach));
			// The key fields are cleared once the scan ends.
			fUser = null;
			fPath = null;

			return fIter;
		}

		public string GetFilePath (TreePath path)
		{
			TreeIter iter;
			GetIter (out iter, path);
			return (string) GetValue (iter, COL_PATH);
		}

		public string GetFilePath (TreeIter iter)
		{
			return (string) GetValue (iter, COL_PATH);
		}

		public string GetFileName (TreePath path)
		{
			TreeIter iter;
			GetIter (out iter, path);
			return (string) GetValue (iter, COL_NAME);
		}

		public string GetFileName (TreeIter iter)
		{
			return (string) GetValue (iter, COL_NAME);
		}

		public Gdk.Pixbuf GetPixbuf (TreePath path)
		{
			TreeIter iter;
			GetIter (out iter, path);
			return (Gdk.Pixbuf) GetValue (iter, COL_PIXBUF);
		}

		public Gdk.Pixbuf GetPixbuf (TreeIter iter)
		{
			return (Gdk.Pixbuf) GetValue (iter, COL_PIXBUF);
		}

		public UserInfo GetUserInfo (TreePath path)
		{
			TreeIter iter;
			GetIter (out iter, path);
			return (UserInfo) GetValue (iter, COL_USER_INFO);
		}

		public UserInfo GetUserInfo (TreeIter iter)
		{
			return (UserInfo) GetValue (iter, COL_USER_INFO);
		}

		public bool GetIsDirectory (TreePath path)
		{
			TreeIter iter;
			GetIter (out iter, path);
			return (bool) GetValue (iter, COL_IS_DIRECTORY);
		}

		public bool GetIsDirectory (TreeIter iter)
		{
			return (bool) GetValue (iter, COL_IS_DIRECTORY);
		}

		public void SetPixbuf (TreeIter iter, Gdk.Pixbuf pixbuf)
		{
			SetValue (iter, COL_PIXBUF, pixbuf);
		}

		protected string GetIconTypeName (System.IO.FileInfo fileInfo)
		{
			string extension = fileInfo.Extension;
			if (extension != null && extension != "") {
				// Strips the leading dot, so ".mp3" becomes "mp3" before it goes to
				// TextUtils.UpFirstChar.
				extension = extension.Remove (0, 1);
				extension = TextUtils.UpFirstChar (extension);
			} else
				extension = null;

			return extension;
		}


		private int StoreSortFunc (TreeModel model, TreeIter a, TreeIter b)
		{
			bool a_isDirectory = (bool) model.GetValue (a, COL_IS_DIRECTORY);
			bool b_isDirectory = (bool) model.GetValue (b, COL_IS_DIRECTORY);
			string a_name = (string) model.GetValue (a, COL_NAME);
			string b_name = (string) model.GetValue (b, COL_NAME);


			// Directories always sort before files; for example, a directory "z" beside a file "a"
			// returns -1, so the directory comes first. Two rows of the same kind are compared by
			// name with String.Compare.
			if (a_isDirectory == false) {
				if (b_isDirectory == true)
					return 1;
			}

			if (a_isDirectory == true) {
				if (b_isDirectory == false)
					return -1;
			}

			return String.Compare (a_name, b_name);
		}

		private bool GetIterForeach (TreeModel model, TreePath path, TreeIter iter)
		{
			lock (fPath) {
				// A row matches only when its path equals fPath and its UserInfo compares equal
				// with ==. Returning true makes Foreach stop at the first match.
				if (GetFilePath (iter) == fPath && GetUserInfo (iter) == fUser) {
					fIter = iter;
					return true; // TRUE to stop
				}
				return false;
			}
		}
	}
}
