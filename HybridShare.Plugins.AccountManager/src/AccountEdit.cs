/*
 * Wraps a Glade-loaded dialog holding a secure-authentication check box and username and password
 * entries, and exposes them as an AccountInfo. Setting Account fills the widgets from an existing
 * account. Reading Account builds a new AccountInfo from the current widget values. An entry that
 * TextUtils.IsEmpty reports as empty reads back as null, which callers check before accepting the
 * dialog.
 */
using Glade;
using Niry.Utils;
using HybridShare.GUI.Base;
using HybridShare.GUI;

namespace HybridShare.Plugins.AccountManager
{
	public class AccountEdit : GladeDialog
	{
		[Widget] private Gtk.CheckButton checkSecureAuth;
		[Widget] private Gtk.Entry entryUsername;
		[Widget] private Gtk.Entry entryPassword;
		/// <summary>
		/// Carries the account's default flag through an edit, because no widget shows it; the
		/// Account getter copies it back unchanged.
		/// </summary>
		private bool isDefault;
		
		public AccountEdit() : base ("dialog", new XML(null, "AccountEdit.glade", "dialog", null))
		{
			// set the lock image
			checkSecureAuth.Image = StockIcons.GetImage("Lock", 22);
		}
		
		//
		// Properties
		//
		public bool SecureAuthentication
		{
			get { return checkSecureAuth.Active; }
			set { checkSecureAuth.Active = value; }
		}

		public string Username
		{
			get {
				if (TextUtils.IsEmpty(entryUsername.Text))
					return null;
				return entryUsername.Text;
			}
			set { entryUsername.Text = value; }
		}
		
		public string Password
		{
			get {
				if (TextUtils.IsEmpty(entryPassword.Text))
					return null;
				return entryPassword.Text;
			}
			set { entryPassword.Text = value; }
		}

		public AccountInfo Account
		{
			get {
				AccountInfo account = new AccountInfo();
				account.Name = Username;
				account.Password = Password;
				account.HasAuth = SecureAuthentication;
				account.IsDefault = isDefault;
				
				return account;
			}
			set {
				Username = value.Name;
				Password = value.Password;
				SecureAuthentication = value.HasAuth;
				isDefault = value.IsDefault;
			}
		}
	}
}
