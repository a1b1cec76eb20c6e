/*
 * Remembers login accounts and offers them back to the host application. Initialize stores the
 * host and subscribes to four of its events. After a login with both remember-password and secure
 * authentication chosen, the account is appended to the accounts file. On auto-login the default
 * account, if there is one, is checked through ProgressDialog. When the login dialog starts, it
 * gets username completion, combo entries, the accounts menu item and a password-filling focus
 * handler; the main window gets the same menu item. The UI work in these handlers is queued with
 * Gtk.Application.Invoke, and the menu item opens AccountsDialog.
 */
using System;
using System.Collections;
using Gtk;
using Glade;
using Niry.Utils;
using HybridShare.GUI;
using HybridShare.GUI.Base;
using HybridShare.GUI.Dialogs;
using HybridShare.GUI.Dialogs.LoginDialog;
using HybridShare.PluginLib;

namespace HybridShare.Plugins.AccountManager
{
	public class AccountManager : Plugin
	{
		private IHybridShare hybridShare = null;
		
		public AccountManager()
		{
			pluginInfo = new Info();
			
			// add icons
			Gdk.Pixbuf pixbuf = new Gdk.Pixbuf(null, "Book.png");
			// Registers the "Book" icon that the ViewAccounts action in GetMenuEntries refers to
			// by name.
			StockIcons.AddToStock("Book", pixbuf);
			StockIcons.AddToStockImages("Book", pixbuf);
		}
		
		public override void Initialize(IHybridShare iHybridShare)
		{
			// Kept because OnUserLogin and OnPasswordFocusIn read the login dialog through the
			// host after subscription.
			hybridShare = iHybridShare;
			hybridShare.UserLogin				+= new Niry.BlankEventHandler(OnUserLogin);
			hybridShare.AutoLogin				+= new Niry.DecisionBlankEventHandler(OnAutoLogin);
			hybridShare.MainWindowStarted		+= new Niry.BlankEventHandler(OnMainWindowStarted);
			hybridShare.LoginDialogStarted		+= new Niry.BlankEventHandler(OnLoginDialogStarted);
		}
		
		public override void Uninitialize()
		{
		}
		
		//
		// Events
		//
		private void OnUserLogin(object sender)
		{
			Login login = hybridShare.LoginDialog;
			
			// Only accounts saved with both flags are stored, always as non-default with HasAuth
			// true; Append skips an account equal by Name, Password and HasAuth.
			if (login.RememberPassword && login.SecureAuthentication)
			{
				AccountInfo info = new AccountInfo();
				info.IsDefault = false;
				info.HasAuth = true;
				info.Name = login.Username;
				info.Password = login.Password;
				
				XmlAccounts.Append(info);
			}
		}
		
		private bool OnAutoLogin(object sender)
		{
			// When no stored account is marked default, this returns false; otherwise it returns
			// the result of ProgressDialog.CheckLogin for the stored credentials.
			AccountInfo info = XmlAccounts.GetDefault();
			if (info == null)
				return false;
			
			return ProgressDialog.CheckLogin(info.Name, info.Password, info.HasAuth);
		}
		
		private void OnLoginDialogStarted(object sender)
		{
			Gtk.Application.Invoke(
				delegate(object obj, EventArgs args)
				{
					Login login = sender as Login;
					
					// CreateUsersEntryCompletion returns null when there are no stored accounts,
					// leaving the completion without a model.
					login.UserNameCompletion.Model = CreateUsersEntryCompletion();
					login.UserNameComboBoxAppend(XmlAccounts.GetUsernames());
					// Column 0 is the only column of the completion store and holds the usernames.
					login.UserNameCompletion.TextColumn = 0;
					login.Menu.AddMenus(GetMenuUI(), GetMenuEntries());
					
					login.PasswordFocusIn += new FocusInEventHandler(OnPasswordFocusIn);
				});
		}
		
		private void OnMainWindowStarted(object sender)
		{
			Gtk.Application.Invoke(
				delegate(object obj, EventArgs args) {
					HybridShare.GUI.Window mainWindow = sender as HybridShare.GUI.Window;
					mainWindow.Menu.AddMenus(GetMenuUI(), GetMenuEntries());
				});
		}
		
		private void OnPasswordFocusIn(object obj, FocusInEventArgs args)
		{
			Gtk.Application.Invoke(
				delegate(object obj2, EventArgs args2)
				{
					Login login = hybridShare.LoginDialog;
					// Looks up the password for whatever username is currently typed; GetPassword
					// gives null when no stored account has that name.
					login.Password = XmlAccounts.GetPassword(login.Username);
				});
		}
		
		private void OnViewAccounts(object sender, EventArgs args)
		{
			AccountsDialog dialog = new AccountsDialog();
			
			// Run blocks until the dialog closes; the store has already written every change to
			// the file by then.
			dialog.Run();
			dialog.Destroy();
		}
		
		//
		// Applications
		//
		private ListStore CreateUsersEntryCompletion()
		{
			ArrayList accounts = XmlAccounts.ReadList();
			if (accounts == null)
				return null;
			
			ListStore userStore = new ListStore(typeof(string));
			foreach (AccountInfo info in accounts)
				userStore.AppendValues(info.Name);
			
			return userStore;
		}
		
		//
		// UI
		//
		private ActionEntry[] GetMenuEntries()
		{
			// "ViewAccounts" must match the menuitem action in GetMenuUI, and "Book" is the icon
			// registered in the constructor.
			return new ActionEntry[]{
				new ActionEntry("ViewAccounts", "Book", "Add/Edit Accounts", null,
				                "View/Add/Edit Accounts", new EventHandler(OnViewAccounts)),
			};
		}
		
		private string GetMenuUI()
		{
			// Merges the item at the top of the menu whose action is FileMenu, in the menubar
			// named MenuBar.
			return "<ui>" +
				"  <menubar name='MenuBar'>" +
				"    <menu action='FileMenu'>" +
				"      <menuitem action='ViewAccounts' position='top' />" +
				"    </menu>" +
				"  </menubar>" +
				"</ui>";
		}
	}
}
