/*
 * Shows an AccountsStore, loaded from the accounts file on creation, in a single-selection icon
 * view using its name and icon columns; Store exposes it to the dialog.
 */
using System;
using Gtk;
using HybridShare.GUI;
using HybridShare.GUI.Base;
using Niry.Utils;

namespace HybridShare.Plugins.AccountManager
{
	public class AccountsViewer : Viewer
	{
		private AccountsStore store;
		
		public AccountsViewer()
		{
			store = new AccountsStore();
			
			iconView = new IconView(store);
			iconView.TextColumn = AccountsStore.COL_NAME;
			iconView.PixbufColumn = AccountsStore.COL_PIXBUF;
			iconView.SelectionMode = SelectionMode.Single;
			
			Add(iconView);
		}
		
		//
		// Properties
		//
		public AccountsStore Store
		{
			get { return store; }
		}
	}
}
