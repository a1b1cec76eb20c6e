/*
 * Tests the account manager plug-in against the running program that Host starts. They cover
 * remembered logins, auto-login, the login dialog and the accounts dialog and store, and check
 * each result through what XmlAccounts reads back from the accounts file. Private widgets are set
 * through Host.Field, and the program's own events are raised through Host.Raise, so the plug-in's
 * handlers run as they would in a real login.
 */
using System.IO;
using Gtk;
using NUnit.Framework;
using HybridShare.GUI.Dialogs.LoginDialog;
using HybridShare.Plugins.AccountManager;

[TestFixture]
public class AccountsTest
{
	/// <summary>
	/// Every test starts from this file: one account, alice, set as default. Host writes the same
	/// text at setup, and the TearDown below rewrites it after each test so no test sees another's
	/// changes.
	/// </summary>
	const string Alice = "<accounts><account name='alice' password='pw' auth='False' default='True'/></accounts>";

	[TearDown]
	public void RestoreAlice()
	{
		File.WriteAllText(XmlAccounts.XmlFile, Alice);
	}

	/// <summary>
	/// Host.Field looks for each widget field up the base types. The dialog is then stored in the
	/// program's private login field, because the program's LoginDialog property returns that field
	/// to handlers of UserLogin.
	/// </summary>
	Login NewLogin(string username, string password, bool remember, bool secure)
	{
		Login login = new Login();
		((ComboBoxEntry) Host.Field(login, "comboUser")).Entry.Text = username;
		login.Password = password;
		((CheckButton) Host.Field(login, "checkRemember")).Active = remember;
		((CheckButton) Host.Field(login, "checkSecure")).Active = secure;
		// the program's login dialog
		typeof(HybridShare.Program).GetField("login", System.Reflection.BindingFlags.NonPublic |
			System.Reflection.BindingFlags.Instance).SetValue(Host.Program, login);
		return login;
	}

	[Test]
	public void ALoginRememberedWithSecureAuthenticationIsSavedOnce()
	{
		// Three logins as carol, all remembered: secure twice, then not. The asserts expect alice
		// plus a single carol, with the secure flag from her first save kept.
		foreach (bool secure in new bool[] { true, true, false }) {
			Login login = NewLogin("carol", "secret", true, secure);
			Host.Raise("UserLogin", Host.Program);
			login.Destroy();
		}
		AccountInfo[] accounts = XmlAccounts.Read();
		Assert.AreEqual(2, accounts.Length);
		Assert.AreEqual("carol", accounts[1].Name);
		Assert.AreEqual("secret", accounts[1].Password);
		Assert.IsTrue(accounts[1].HasAuth);
	}

	[Test]
	public void AutoLoginTakesTheDefaultAccountOnly()
	{
		// The assert expects true while alice is the default account, and false once the file is
		// rewritten with no default.
		Assert.AreEqual(true, Host.Raise("AutoLogin", Host.Program));
		File.WriteAllText(XmlAccounts.XmlFile, Alice.Replace("default='True'", "default='False'"));
		Assert.AreEqual(false, Host.Raise("AutoLogin", Host.Program));
	}

	[Test]
	public void TheLoginDialogOffersTheSavedAccounts()
	{
		Login login = NewLogin("", "", false, false);
		Host.Raise("LoginDialogStarted", login);
		// Pump runs the GTK main loop until the accounts item appears in the menu, or returns
		// false after its default 10 seconds.
		Assert.IsTrue(Host.Pump(delegate { return login.Menu.GetWidget("/MenuBar/FileMenu/ViewAccounts") != null; }));
		TreeModel model = login.UserNameCompletion.Model;
		TreeIter iter;
		Assert.IsTrue(model.GetIterFirst(out iter));
		Assert.AreEqual("alice", model.GetValue(iter, 0));

		((ComboBoxEntry) Host.Field(login, "comboUser")).Entry.Text = "alice";
		login.Present();
		((Entry) Host.Field(login, "entryPassword")).GrabFocus();
		// Typing a saved name and then focusing the password entry should fill in that account's
		// password, "pw".
		Assert.IsTrue(Host.Pump(delegate { return login.Password == "pw"; }));
		login.Destroy();
	}

	[Test]
	public void AddWithNoUserNameSavesNothing()
	{
		AccountsDialog accounts = new AccountsDialog();
		// the Account dialog that Add opens is answered OK with its fields empty
		bool answered = false;
		// Every 100 ms this looks for the visible Account dialog and answers OK. Returning
		// !answered ends the GLib timeout once it has done so.
		GLib.Timeout.Add(100, delegate {
			foreach (Gtk.Window window in Gtk.Window.ListToplevels())
				if (window.Title == "Account" && window.Visible) {
					((Dialog) window).Respond(ResponseType.Ok);
					answered = true;
				}
			return !answered;
		});
		((Button) Host.Field(accounts, "buttonAdd")).Click();
		Assert.IsTrue(Host.Pump(delegate { return answered; }));
		accounts.Destroy();
		// After the empty OK, only alice is on file.
		Assert.AreEqual(1, XmlAccounts.Read().Length);
	}

	[Test]
	public void EachChangeInTheAccountsDialogIsWrittenBack()
	{
		AccountsStore store = new AccountsStore();
		AccountInfo bob = new AccountInfo();
		bob.Name = "bob";
		bob.Password = "b";
		store.AddNew(bob);
		// The path "1" is the second row, bob, so the default moves from alice to him.
		store.SetDefault(new TreePath("1"));
		AccountInfo[] accounts = XmlAccounts.Read();
		Assert.AreEqual(2, accounts.Length);
		Assert.IsFalse(accounts[0].IsDefault);
		Assert.IsTrue(accounts[1].IsDefault);
		// the Edit button's dialog keeps the account default
		AccountEdit edit = new AccountEdit();
		edit.Account = store.GetAccountInfo(new TreePath("1"));
		store.Edit(new TreePath("1"), edit.Account);
		edit.Destroy();
		Assert.IsTrue(XmlAccounts.Read()[1].IsDefault);

		store.UnSetDefault();
		Assert.IsNull(XmlAccounts.GetDefault());
		bob.Password = "c";
		store.Edit(new TreePath("1"), bob);
		Assert.AreEqual("c", XmlAccounts.GetPassword("bob"));

		// Removing row 0 twice deletes both accounts. Read then gives null, not an empty array,
		// and a new store shows no rows.
		store.Remove(new TreePath("0"));
		store.Remove(new TreePath("0"));
		Assert.IsNull(XmlAccounts.Read());
		Assert.AreEqual(0, new AccountsStore().IterNChildren());
	}
}
