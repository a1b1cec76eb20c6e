/*
 * Holds the saved accounts for display; each row has an AccountInfo, a display name and an icon,
 * loaded from XmlAccounts when the store is built. Each public method that changes rows then calls
 * WriteAllAccounts, which rewrites the whole file from the AccountInfo column in row order, so the
 * file follows the store. The icon depends on HasAuth and IsDefault, and the display name breaks
 * at '@'.
 */
using System;
using System.Collections;
using Gtk;
using HybridShare.GUI;
using HybridShare.GUI.Base;
using Niry.Utils;

namespace HybridShare.Plugins.AccountManager
{
	public class AccountsStore : ListStore
	{
		/// <summary>
		/// These indices follow the column types passed to the base constructor; AccountsViewer
		/// binds COL_NAME and COL_PIXBUF.
		/// </summary>
		public const int COL_ACCOUNT_INFO	= 0;
		public const int COL_NAME			= 1;
		public const int COL_PIXBUF			= 2;

		public AccountsStore() : base (typeof(AccountInfo), typeof(string), typeof(Gdk.Pixbuf))
		{
			// Read gives null when the file is missing, unreadable or holds no accounts, leaving
			// the store empty.
			AccountInfo[] accounts = XmlAccounts.Read();
			if (accounts != null)
			{
				foreach (AccountInfo info in accounts)
					Add(info);
			}
		}
		
		//
		// Methods
		//
		public void AddNew(AccountInfo info)
		{
			Add(info);
			WriteAllAccounts();
		}
		
		public void Remove(TreePath path)
		{
			TreeIter iter;
			GetIter(out iter, path);
			
			// Calls ListStore's Remove(ref TreeIter) overload, not this method.
			this.Remove(ref iter);
			WriteAllAccounts();
		}
		
		public void Edit(TreePath path, AccountInfo info)
		{
			TreeIter iter;
			GetIter(out iter, path);
			
			// All three columns are updated so the label and icon follow the edited account.
			SetAccountInfo(iter, info);
			SetName(iter, GetName(info.Name));
			SetPixbuf(iter, GetIcon(info.HasAuth, info.IsDefault));

			WriteAllAccounts();
		}

		public void SetDefault(TreePath path)
		{
			TreeIter iter;
			GetIter(out iter, path);
			
			// Clears the default on every row first, so after this call only the chosen row is
			// default.
			Foreach(new TreeModelForeachFunc(UnsetDefault));
			
			AccountInfo info = GetAccountInfo(iter);
			info.IsDefault = true;
			
			SetAccountInfo(iter, info);
			WriteAllAccounts();
			
			// Only the displayed icon changes here; the file was already written with the new
			// flag.
			SetPixbuf(iter, GetIcon(info.HasAuth, info.IsDefault));
		}
		
		public void UnSetDefault()
		{
			Foreach(new TreeModelForeachFunc(UnsetDefault));
			WriteAllAccounts();
		}

		public AccountInfo GetAccountInfo(TreePath path)
		{
			TreeIter iter;
			GetIter(out iter, path);
			
			return (AccountInfo) GetValue(iter, COL_ACCOUNT_INFO);
		}
		
		public AccountInfo GetAccountInfo(TreeIter iter)
		{
			return (AccountInfo) GetValue(iter, COL_ACCOUNT_INFO);
		}
		
		public void SetAccountInfo(TreeIter iter, AccountInfo info)
		{
			SetValue(iter, COL_ACCOUNT_INFO, info);
		}

		public string GetName(TreePath path)
		{
			TreeIter iter;
			GetIter(out iter, path);
			
			return (string) GetValue(iter, COL_NAME);
		}
		
		public void SetName(TreeIter iter, string name)
		{
			SetValue(iter, COL_NAME, name);
		}
		
		public Gdk.Pixbuf GetPixbuf(TreePath path)
		{
			TreeIter iter;
			GetIter(out iter, path);
			
			return (Gdk.Pixbuf) GetValue(iter, COL_PIXBUF);
		}
		
		public void SetPixbuf(TreeIter iter, Gdk.Pixbuf pixbuf)
		{
			SetValue(iter, COL_PIXBUF, pixbuf);
		}
		
		//
		// Applications
		//
		public void Add(AccountInfo info)
		{
			Gdk.Pixbuf pixbuf = GetIcon(info.HasAuth, info.IsDefault);
			// For example, a name "a@b" is shown as "a" and "b" on two lines.
			AppendValues(info, GetName(info.Name), pixbuf);
		}
		
		private Gdk.Pixbuf GetIcon(bool hasAuth, bool isDefault)
		{
			// Picks one of four 64-pixel icons: online or offline by default flag, with insecure
			// variants when HasAuth is false.
			if (hasAuth)
			{
				if (isDefault)
					return StockIcons.GetPixbuf("MyFolderOnline", 64);
				return StockIcons.GetPixbuf("MyFolderOffline", 64);
			}
			
			if (isDefault)
				return StockIcons.GetPixbuf("MyFolderOnlineInsecure", 64);
			return StockIcons.GetPixbuf("MyFolderOfflineInsecure", 64);
		}
		
		private void WriteAllAccounts()
		{
			// write all accounts
			ArrayList accounts = new ArrayList();
			// Enumerating the store yields each row's values as an object array, indexed by the
			// column constants.
			foreach (object[] obj in this)
				accounts.Add(obj[COL_ACCOUNT_INFO]);
			
			XmlAccounts.Write((AccountInfo[]) accounts.ToArray(typeof(AccountInfo)));
		}
		
		private string GetName(string name)
		{
			// Replaces every '@' with a newline so the icon view label wraps there.
			return name.Replace("@", "\n");
		}
		
		private bool UnsetDefault(TreeModel model, TreePath path, TreeIter iter)
		{
			AccountInfo info =  GetAccountInfo(iter);
			if (info.IsDefault)
			{
				// Changes the AccountInfo held in the row and its icon only; the caller writes the
				// file.
				info.IsDefault = false;
				SetPixbuf(iter, GetIcon(info.HasAuth, info.IsDefault));
			}
			
			// Returning false lets Foreach continue through every row.
			return false;
		}
	}
}
