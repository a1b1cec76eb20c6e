/*
 * Exercises the search plugin through its GUI: opening search tabs from the toolbar and from a
 * user's right-click menu, running a search, filtering results by type and size, and saving
 * results. The shared files are created once for the fixture, and after each test the trailing
 * search tabs are closed. Private widgets and handlers are reached with Host.Field and Host.Call.
 * Because results arrive asynchronously, the tests wait for them with Host.Pump until a condition
 * holds. Find is shared by the tests that need a tab already showing all three results.
 */
using System.Collections;
using System.IO;
using Gtk;
using NUnit.Framework;
using Niry.GUI.Gtk2;
using Niry.Network;
using HybridShare.GUI;
using HybridShare.Protocol;
using HybridShare.Plugins.Search;

[TestFixture]
public class SearchTest
{
	/// <summary>
	/// A field initializer, so Host.Program must already be running when the fixture is built.
	/// </summary>
	HybridShare.GUI.Window window = Host.Program.MainWindow;

	[TestFixtureSetUp]
	public void ShareFiles()
	{
		// Two matching files plus an empty folder named songs, so a search for "song" returns
		// three names.
		Host.SharedFile("music/a-song.ogg", 3000);
		Host.SharedFile("b-song.txt", 10);
		Directory.CreateDirectory(Path.Combine(Host.Home, "Shared/songs"));
	}

	[TearDown]
	public void CloseTabs()
	{
		// Works only from the last page backwards and stops at the first page that is not a
		// SearchUI, so the two start-up pages stay.
		while (window.NotebookViewer.GetNthPage(window.NotebookViewer.NPages - 1) is SearchUI)
			window.NotebookViewer.RemoveCustom(window.NotebookViewer.GetNthPage(window.NotebookViewer.NPages - 1));
	}

	/// <summary>
	/// Reads the name column of each row in store order, so the display order can be compared as an
	/// array.
	/// </summary>
	static string[] Names(SearchUI tab)
	{
		ArrayList names = new ArrayList();
		foreach (object[] row in tab.ResultViewer.Store)
			names.Add(row[SearchStore.COL_NAME]);
		return (string[]) names.ToArray(typeof(string));
	}

	// Runs a search for "song" from a tab asking alice
	SearchUI Find()
	{
		// GetUsersOfGroup(null)[0] is the first user the network viewer lists.
		SearchUI tab = SearchManager.AddSearchTab(window.NetworkViewer.GetUsersOfGroup(null)[0]);
		((Entry) Host.Field(tab, "entrySearch")).Text = "song";
		((Button) Host.Field(tab, "buttonSearch")).Click();
		// Three rows means the songs folder and both files.
		Assert.IsTrue(Host.Pump(delegate { return Names(tab).Length == 3; }));
		return tab;
	}

	[Test]
	public void TheMenuAndAUsersRightMenuOpenASearchTab()
	{
		P2PManager p2pManager = (P2PManager) Host.Field(Host.Program, "p2pManager");
		Gtk.Action action = window.Menu.GetAction("/ToolBar/Search");
		// Switching the protocol off and then on must flip the toolbar action's sensitivity.
		CmdManager.SetProtocol(p2pManager, false);
		Assert.IsFalse(action.Sensitive);
		CmdManager.SetProtocol(p2pManager, true);
		Assert.IsTrue(action.Sensitive);
		int pages = window.NotebookViewer.NPages;
		action.Activate();
		Assert.AreEqual(pages + 1, window.NotebookViewer.NPages);

		((IconView) Host.Field(window.NetworkViewer, "iconView")).SelectPath(new TreePath("1"));
		// RightMenu is a private delegate that fills a popup for the selected icon; invoking it
		// mimics a right click, and activating its ExtMenuItem entries opens a search tab for that
		// user.
		PopupMenu menu = new PopupMenu();
		((System.Delegate) Host.Field(window.NetworkViewer, "RightMenu")).DynamicInvoke(window.NetworkViewer, menu);
		foreach (Widget item in menu.Children)
			if (item is ExtMenuItem)
				((ExtMenuItem) item).Activate();
		// The menu's tab follows the one the toolbar opened, hence index pages + 1; its options
		// bar must be bound to the first user.
		SearchUI tab = (SearchUI) window.NotebookViewer.GetNthPage(pages + 1);
		Assert.AreEqual(window.NetworkViewer.GetUsersOfGroup(null)[0], ((MoreOptionsBar) Host.Field(tab, "extraOpts")).GetUser());
	}

	[Test]
	public void FindShowsTheResultsFoldersFirstAndStopStopsTheFinder()
	{
		SearchUI tab = SearchManager.AddSearchTab();
		Button button = (Button) Host.Field(tab, "buttonSearch");
		button.Click();
		// A click with an empty query gets half a second; the label still reading Find shows that
		// no search started.
		Host.Pump(delegate { return false; }, 0.5);
		Assert.AreEqual(Stock.Find, button.Label);

		tab = Find();
		button = (Button) Host.Field(tab, "buttonSearch");
		Assert.AreEqual(Stock.Stop, button.Label);
		// The folder comes first, ahead of the files.
		Assert.AreEqual(new string[] { "songs", "a-song.ogg", "b-song.txt" }, Names(tab));
		button.Click();
		// Stopping the search must empty SearchManager's private findersList.
		Assert.IsTrue(Host.Pump(delegate { return ((Hashtable) Host.Field(typeof(SearchManager), "findersList")).Count == 0; }));
	}

	[Test]
	public void TheFinderSendsWhatFitsTheTypeAndSizeAndResultsNeedAPath()
	{
		SearchUI tab = SearchManager.AddSearchTab();
		// Each case is file type, size type, size, size unit and the single name expected.
		// a-song.ogg is 3000 bytes, so it passes "at least 2 KB". b-song.txt is 10 bytes, so it
		// passes "at most 1 KB".
		string[][] cases = {
			new string[] { "Audio", "Any", "0", "B", "a-song.ogg" },
			new string[] { "Any", "At Least", "2", "KB", "a-song.ogg" },
			new string[] { "Any", "At Most", "1", "KB", "b-song.txt" },
			new string[] { "Document", "Any", "0", "B", "b-song.txt" } };
		foreach (string[] options in cases) {
			tab.ResultViewer.Store.Clear();
			XmlRequest xml = new XmlRequest();
			xml.FirstTag = "search";
			// The request is built by hand and sent on Host.Asker with the tab's id, so the
			// replies land in this tab.
			xml.Attributes.Add("id", tab.Id);
			xml.Attributes.Add("what", "SONG");
			xml.Attributes.Add("file-type", options[0]);
			xml.Attributes.Add("size-type", options[1]);
			xml.Attributes.Add("size", options[2]);
			xml.Attributes.Add("size-unit", options[3]);
			Host.Asker.Send(xml.GenerateXml());
			Assert.IsTrue(Host.Pump(delegate { return Names(tab).Length == 1; }));
			// Another half second must bring no second row.
			Host.Pump(delegate { return Names(tab).Length > 1; }, 0.5);
			Assert.AreEqual(new string[] { options[4] }, Names(tab), options[0] + " " + options[1]);
		}
		// the same id each time: one finder
		Assert.AreEqual(1, ((ArrayList) ((Hashtable) Host.Field(typeof(SearchManager), "findersList"))[Host.Owner]).Count);

		// Four malformed replies: an isDir that is not a boolean, a missing path, and a blank path
		// for a file and for a folder; only the last reply, sent on Host.Owner with a real path,
		// may add a row.
		Host.Asker.Send("<search-result id='" + tab.Id + "' path='/x.txt' isDir='maybe'/>");
		Host.Asker.Send("<search-result id='" + tab.Id + "' isDir='False'/>");
		Host.Asker.Send("<search-result id='" + tab.Id + "' path=' ' isDir='False'/>");
		Host.Asker.Send("<search-result id='" + tab.Id + "' path=' ' isDir='True'/>");
		Host.Owner.Send("<search-result id='" + tab.Id + "' path='/y.txt' isDir='False'/>");
		// The store still holds b-song.txt from the last case, so two rows means only y.txt was
		// added.
		Assert.IsTrue(Host.Pump(delegate { return Names(tab).Length == 2; }));
		Assert.AreEqual("y.txt", Names(tab)[1]);
	}

	[Test]
	public void SaveDownloadsTheSelectedFiles()
	{
		SearchUI tab = Find();
		((IconView) Host.Field(tab.ResultViewer, "iconView")).SelectAll();
		// Calls the private save handler with every result selected; a-song.ogg must keep its
		// music subfolder under Downloads.
		Host.Call(tab.ResultViewer, "OnFileSave", null, null);
		string song = Path.Combine(Host.Home, "Downloads/music/a-song.ogg");
		string text = Path.Combine(Host.Home, "Downloads/b-song.txt");
		Assert.IsTrue(Host.Pump(delegate {
			return File.Exists(song) && new System.IO.FileInfo(song).Length == 3000 && File.Exists(text) && new System.IO.FileInfo(text).Length == 10;
		}));
		// Compares the downloaded bytes with the shared original.
		Assert.AreEqual(File.ReadAllBytes(Path.Combine(Host.Home, "Shared/music/a-song.ogg")), File.ReadAllBytes(song));
	}
}
