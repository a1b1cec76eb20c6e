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
		Assert.IsTrue(Host.Pump(delegate { return window.Menu.GetWidget("/MenuBar/ToolMenu/Search") != null; }));
		Assert.IsNotNull(window.Menu.GetWidget("/MenuBar/FileMenu/ViewAccounts"));
		Assert.IsNotNull(window.Menu.GetWidget("/ToolBar/Search"));
		Assert.AreEqual(2, window.NotebookViewer.NPages);
		Assert.AreEqual("alice", XmlAccounts.GetDefault().Name);
	}
}
