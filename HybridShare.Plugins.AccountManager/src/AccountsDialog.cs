/*
 * Lets the user manage saved accounts through an AccountsViewer packed into the Glade hbox, with
 * five buttons wired to store operations. Each handler defers its work with Gtk.Application.Invoke
 * and acts on the viewer's AccountsStore, which rewrites the accounts file after every change. Add
 * and Edit open an AccountEdit and keep its result only on OK with a non-empty username.
 */
using System;
using Gtk;
using Glade;
using Niry.Utils;
using HybridShare.GUI;
using HybridShare.GUI.Base;

namespace HybridShare.Plugins.AccountManager
{
	public class AccountsDialog : GladeDialog
	{
		[Widget] private Button buttonUnsetDefault;
		[Widget] private Button buttonSetDefault;
		[Widget] private Button buttonDelete;
		[Widget] private Button buttonEdit;
		[Widget] private Button buttonAdd;
		[Widget] private HBox hbox;
		
		private AccountsViewer	accountsViewer;

		public AccountsDialog() : base("dialog", new XML(null, "AccountsDialog.glade", "dialog", null))
		{
			accountsViewer = new AccountsViewer();
			// The viewer is built in code and packed into hbox, expanding and filling, with 2
			// pixels of padding.
			hbox.PackStart(accountsViewer, true, true, 2);
			hbox.ShowAll();
			
			buttonAdd.Clicked			+= new EventHandler(OnAdd);
			buttonEdit.Clicked			+= new EventHandler(OnEdit);
			buttonDelete.Clicked		+= new EventHandler(OnDelete);
			buttonSetDefault.Clicked	+= new EventHandler(OnSetDefault);
			buttonUnsetDefault.Clicked	+= new EventHandler(OnUnSetDefault);
		}

		//
		// Events
		//
		private void OnAdd(object sender, EventArgs args)
		{
			Gtk.Application.Invoke(
				delegate(object obj, EventArgs eArgs) {
					AccountEdit dialog = new AccountEdit();
					ResponseType resp = (ResponseType) dialog.Run();
					
					// Cancel or an empty username discards the entry, so the store never receives
					// an account with a null Name, which its GetName could not split.
					if (resp == ResponseType.Ok && dialog.Username != null)
						accountsViewer.Store.AddNew(dialog.Account);
					
					dialog.Destroy();
				});
		}
		
		private void OnEdit(object sender, EventArgs args)
		{
			Gtk.Application.Invoke(
				delegate(object obj, EventArgs eArgs) {
					// The viewer uses single selection, so this opens at most one edit dialog.
					foreach (TreePath path in accountsViewer.SelectedItems)
					{
						AccountEdit dialog = new AccountEdit();
						// Pre-filling also hands the row's IsDefault to the dialog, so saving
						// keeps it.
						dialog.Account = accountsViewer.Store.GetAccountInfo(path);
						
						ResponseType resp = (ResponseType) dialog.Run();
						if (resp == ResponseType.Ok && dialog.Username != null)
							accountsViewer.Store.Edit(path, dialog.Account);
						
						dialog.Destroy();
					}
				});
		}
		
		private void OnDelete(object sender, EventArgs args)
		{
			Gtk.Application.Invoke(
				delegate(object obj, EventArgs eArgs) {
					// With single selection there is at most one path, so one row is removed and
					// the file is rewritten.
					foreach (TreePath path in accountsViewer.SelectedItems)
						accountsViewer.Store.Remove(path);
				});
		}
		
		private void OnSetDefault(object sender, EventArgs args)
		{
			Gtk.Application.Invoke(
				delegate(object obj, EventArgs eArgs) {
					foreach (TreePath path in accountsViewer.SelectedItems)
						accountsViewer.Store.SetDefault(path);
				});
		}
		
		private void OnUnSetDefault(object sender, EventArgs args)
		{
			Gtk.Application.Invoke(
				delegate(object obj, EventArgs eArgs) {
					// Clears the default flag on every account, whatever is selected.
					accountsViewer.Store.UnSetDefault();
				});
		}
	}
}
