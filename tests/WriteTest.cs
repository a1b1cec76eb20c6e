/*
 * Tests the write plugin, which lets a peer send files into a writable folder after a password
 * login. Before each test the password pw is stored as an MD5 hash and all users are allowed.
 * After each test the asker logs out, and secure authentication and the owner's name are reset.
 * Login sends a login from Host.Asker and waits until write access is granted or a new message is
 * recorded, so it returns on a refusal as well as on success.
 */
using System.IO;
using Gtk;
using NUnit.Framework;
using Niry.GUI.Gtk2;
using Niry.Utils;
using HybridShare.GUI;
using HybridShare.GUI.Dialogs;
using HybridShare.Protocol;
using HybridShare.Plugins.Write;

[TestFixture]
public class WriteTest
{
	NetworkViewer viewer = Host.Program.MainWindow.NetworkViewer;

	static void Login(string password)
	{
		int refused = Host.Messages.Count;
		NetworkManager.SendLogin(Host.Asker, password);
		Assert.IsTrue(Host.Pump(delegate {
			return NetworkManager.WriteAccess.Contains(Host.Asker) || Host.Messages.Count > refused;
		}));
	}

	[SetUp]
	public void SetPassword()
	{
		XmlSettings.Password = CryptoUtils.MD5String("pw");
		XmlSettings.AllowAllUsers = true;
	}

	[TearDown]
	public void Logout()
	{
		NetworkManager.SendLogout(Host.Asker);
		Assert.IsTrue(Host.Pump(delegate { return !NetworkManager.WriteToMeAccess.Contains(Host.Owner); }));
		// Undoes the changes ASecureWriteLoginIsAccepted makes, so the next test starts from plain
		// authentication as alice.
		MyInfo.GetInstance().SecureAuthentication = ((UserInfo) Host.Owner.Info).SecureAuthentication = false;
		((UserInfo) Host.Owner.Info).Name = "alice";
	}

	[Test]
	public void TheSettingsPageSavesWhatStartReadsBack()
	{
		XmlSettings.WritablePath = null;
		// Selecting the first tree row shows the settings page; the unchecked box and the new
		// password are saved by the button.
		Preferences preferences = new Preferences();
		((TreeView) ((HBox) Host.Field(preferences, "hbox")).Children[0]).Selection.SelectPath(new TreePath("0"));
		SettingsPage page = (SettingsPage) Host.Field(preferences, "page");
		((CheckButton) Host.Field(page, "checkAllowAll")).Active = false;
		((Entry) Host.Field(page, "entryPassword")).Text = "new";
		((Button) Host.Field(page, "buttonPassword")).Click();
		preferences.Destroy();

		// Clears the in-memory values so that Initialize must read them back; the writable path,
		// left null, comes back as the first shared folder.
		XmlSettings.AllowAllUsers = true;
		XmlSettings.Password = XmlSettings.WritablePath = null;
		XmlSettings.Initialize();
		Assert.IsFalse(XmlSettings.AllowAllUsers);
		Assert.AreEqual(CryptoUtils.MD5String("new"), XmlSettings.Password);
		Assert.AreEqual(MyInfo.SharedPaths[0], XmlSettings.WritablePath);

		// a fresh config folder: the first shared folder is writable
		File.Delete(Path.Combine(Host.Home, "Write.xml"));
		XmlSettings.WritablePath = null;
		XmlSettings.Initialize();
		Assert.AreEqual(MyInfo.SharedPaths[0], XmlSettings.WritablePath);
	}

	[Test]
	public void TheGroupSettingsWriteCheckSetsTheGroupFeature()
	{
		GroupSettings dialog = new GroupSettings("Friends");
		// Waits for the dialog's single allow-to check, then drives it.
		Assert.IsTrue(Host.Pump(delegate { return dialog.VBoxAllowTo.Children.Length == 1; }));
		CheckButton check = (CheckButton) dialog.VBoxAllowTo.Children[0];
		Assert.AreEqual("Write", check.Label);
		((IconView) Host.Field(viewer, "iconView")).SelectPath(new TreePath("0"));
		check.Active = true;
		// Checking adds the write feature to Friends, and unchecking removes it.
		Assert.IsTrue(Host.Pump(delegate { return viewer.HasGroupFeature("Friends", "write"); }));
		check.Active = false;
		Assert.IsTrue(Host.Pump(delegate { return !viewer.HasGroupFeature("Friends", "write"); }));
		dialog.Destroy();
	}

	[Test]
	public void AWriteLoginNeedsTheGroupFeatureAndThePassword()
	{
		XmlSettings.AllowAllUsers = false;
		Login("pw");
		// Without the group feature, even the right password is refused with this message.
		Assert.AreEqual("Wrong alice's Password", Host.Messages[Host.Messages.Count - 1]);
		viewer.AddGroupFeature("Friends", "write");
		// A wrong password is refused even with the feature.
		Login("bad");
		Assert.IsFalse(NetworkManager.WriteToMeAccess.Contains(Host.Owner));
		Login("pw");
		// Removing the feature afterwards does not withdraw a login already granted.
		viewer.RemoveGroupFeature("Friends", "write");
		Assert.IsTrue(NetworkManager.WriteAccess.Contains(Host.Asker));
		Assert.IsTrue(NetworkManager.WriteToMeAccess.Contains(Host.Owner));
	}

	[Test]
	public void ASecureWriteLoginIsAccepted()
	{
		MyInfo.GetInstance().SecureAuthentication = ((UserInfo) Host.Owner.Info).SecureAuthentication = true;
		// the asker as the owner knows it, under another name than the owner's
		((UserInfo) Host.Owner.Info).Name = "carol";
		Login("pw");
		Assert.IsTrue(NetworkManager.WriteToMeAccess.Contains(Host.Owner));
	}

	[Test]
	public void TheWriteMenuItemShowsAccessAndLogsOut()
	{
		Login("pw");
		((IconView) Host.Field(viewer, "iconView")).SelectPath(new TreePath("1"));
		// Icon 1 is the peer; its right menu has a check item that is active while write access is
		// held, and activating it logs out on both sides.
		PopupMenu menu = new PopupMenu();
		((System.Delegate) Host.Field(viewer, "RightMenu")).DynamicInvoke(viewer, menu);
		ExtCheckMenuItem item = null;
		foreach (Widget child in menu.Children)
			if (child is ExtCheckMenuItem)
				item = (ExtCheckMenuItem) child;
		Assert.IsTrue(item.Active);
		item.Activate();
		Assert.IsTrue(Host.Pump(delegate { return !NetworkManager.WriteToMeAccess.Contains(Host.Owner); }));
		Assert.IsFalse(NetworkManager.WriteAccess.Contains(Host.Asker));
	}

	[Test]
	public void FilesSentWithWriteAccessLandInTheWritableFolder()
	{
		// The same file is sent three times. The second copy is stored as "gift (1).txt" because
		// gift.txt already exists. After the logout, the third upload must abort.
		XmlSettings.WritablePath = Path.Combine(Host.Home, "Writable");
		Directory.CreateDirectory(XmlSettings.WritablePath);
		string file = Path.Combine(Host.Home, "gift.txt");
		File.WriteAllText(file, "gift");
		Login("pw");
		for (int i = 0; i < 3; i++) {
			if (i == 2)
				Logout();
			using (Transfer transfer = new Transfer("gift.txt")) {
				Cmd.SendFile(Host.Asker, file);
				Assert.IsTrue(Host.Pump(delegate { return transfer.Finished || transfer.UploadAborted; }));
				Assert.AreEqual(i < 2, transfer.Finished);
			}
		}
		Assert.AreEqual(new string[] { "gift (1).txt", "gift.txt" },
		                System.Array.ConvertAll(Directory.GetFiles(XmlSettings.WritablePath), Path.GetFileName));
	}
}
