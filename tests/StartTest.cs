/*
 * Checks the state right after start-up: the plugins' menu entries, a notebook with two pages,
 * alice as the default account, and the peer alice shown online in the Friends group.
 */
using System.IO;
using NUnit.Framework;
using Niry.Network;
using HybridShare.GUI;
using HybridShare.Protocol;
using HybridShare.Plugins.AccountManager;

[TestFixture]
public class StartTest
{
	[Test]
	public void TheProgramLoadsThePluginsAndTheirMenusAppear()
	{
		Window window = Host.Program.MainWindow;
		// The Search entry is awaited by pumping events; once it is there, the other entries are
		// checked directly.
		Assert.IsTrue(Host.Pump(delegate { return window.Menu.GetWidget("/MenuBar/ToolMenu/Search") != null; }));
		Assert.IsNotNull(window.Menu.GetWidget("/MenuBar/FileMenu/ViewAccounts"));
		Assert.IsNotNull(window.Menu.GetWidget("/ToolBar/Search"));
		Assert.AreEqual(2, window.NotebookViewer.NPages);
		Assert.AreEqual("alice", XmlAccounts.GetDefault().Name);
	}

	[Test]
	public void ThePeerShowsOnlineInTheNetworkTab()
	{
		UserInfo[] users = Host.Program.MainWindow.NetworkViewer.GetUsersOfGroup("Friends");
		Assert.AreEqual(1, users.Length);
		Assert.AreEqual("alice", users[0].Name);
		Assert.IsTrue(users[0].IsOnline);
		// Two known peers, though Friends lists only alice.
		Assert.AreEqual(2, P2PManager.KnownPeers.Count);
	}
}
