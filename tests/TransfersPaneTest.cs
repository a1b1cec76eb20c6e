/*
 * Tests the transfers pane: the download and upload rows a transfer produces; the remove, pause,
 * resume and clear-completed handlers of the row menu; and unfinished downloads restored from
 * Incomplete.xml. Transfers come from Transfer.Request, and their Sender and Receiver are looked
 * up as upload and download rows. Sizes are counted in Part-sized blocks. Menu selects a node
 * before calling a handler because the handlers act on the selection. Rows update asynchronously,
 * so every check waits through Host.Pump.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using NUnit.Framework;
using Niry.Utils;
using HybridShare.Protocol;
using HybridShare.Plugins.PartialDownloads;

[TestFixture]
public class TransfersPaneTest
{
	/// <summary>
	/// Block size in bytes; the tests' file sizes and block indexes are multiples of it.
	/// </summary>
	const int Part = 5120;
	TransfersViewer downloads = TransfersManager.Downloads;
	TransfersViewer uploads = TransfersManager.Uploads;

	// Chooses the row's menu item, as a right click on it does
	static void Menu(TransfersViewer viewer, string item, TransferNode node)
	{
		// Without this selection the handlers act on nothing, as
		// TheRowMenuWithNoRowSelectedRaisesNothing shows.
		viewer.NodeSelection.SelectNode(node);
		Host.Call(viewer, item, null, null);
	}

	[Test]
	public void AQuickTransferShowsItsWholeRowOnEachSide()
	{
		Assert.IsInstanceOf(typeof(TransfersPaned), Host.Program.MainWindow.NotebookViewer.GetNthPage(1));
		int changed = 0;
		downloads.Model.RowChanged += delegate { changed++; };
		// The changed count shows that the model reported updates, not only a final state.
		using (Transfer transfer = Transfer.Request("/rows.bin", 5 * Part)) {
			// over before the GUI thread hears of it
			for (int i = 0; i < 1000 && !transfer.Finished; i++)
				Thread.Sleep(10);
			Assert.IsTrue(Host.Pump(delegate {
				return transfer.Finished && downloads.GetNode(transfer.Receiver) != null &&
					downloads.GetNode(transfer.Receiver).Status == TransferNode.STATUS_FINISHED &&
					uploads.GetNode(transfer.Sender).Status == TransferNode.STATUS_FINISHED;
			}));
			TransferNode node = downloads.GetNode(transfer.Receiver);
			Assert.AreEqual("rows.bin", node.FileName);
			Assert.AreEqual("alice", node.UserName);
			// Five blocks of 5120 bytes are 25600 bytes, which is 25600 / 1024 = 25.0 KB.
			Assert.AreEqual("25.0 KB", node.Completed);
			Assert.AreEqual("100%", node.Percent);
			// A finished row shows no time left.
			Assert.AreEqual("", node.Remaining);
			Assert.Greater(changed, 0);
			Assert.AreEqual("100%", uploads.GetNode(transfer.Sender).Percent);
		}
	}

	[Test]
	public void RemoveAbortsALiveTransferAndItsRowStaysAway()
	{
		// 200 blocks keep the transfer running long enough to be removed mid-way.
		using (Transfer transfer = Transfer.Request("/remove.bin", 200 * Part)) {
			Assert.IsTrue(Host.Pump(delegate { return transfer.Receiver != null && downloads.GetNode(transfer.Receiver) != null; }));
			Menu(downloads, "OnRemove", downloads.GetNode(transfer.Receiver));
			Assert.IsTrue(Host.Pump(delegate { return transfer.DownloadAborted && transfer.UploadAborted; }));
			// An extra half second checks that late updates do not bring the row back.
			Host.Pump(delegate { return false; }, 0.5);
			Assert.IsNull(downloads.GetNode(transfer.Receiver));
		}
		using (Transfer transfer = Transfer.Request("/remove-up.bin", 200 * Part)) {
			Assert.IsTrue(Host.Pump(delegate { return transfer.Sender != null && uploads.GetNode(transfer.Sender) != null; }));
			Menu(uploads, "OnRemove", uploads.GetNode(transfer.Sender));
			// parts go on being queued behind the remove
			Thread.Sleep(100);
			// Removing the upload must also abort the download, whose row then stays with the
			// aborted status.
			Assert.IsTrue(Host.Pump(delegate { return transfer.DownloadAborted && uploads.GetNode(transfer.Sender) == null; }));
			Host.Pump(delegate { return false; }, 0.5);
			Assert.IsNull(uploads.GetNode(transfer.Sender));
			Assert.AreEqual(TransferNode.STATUS_ABORTED, downloads.GetNode(transfer.Receiver).Status);
		}
	}

	[Test]
	public void ResumeAfterPauseCompletesTheSameFile()
	{
		using (Transfer transfer = Transfer.Request("/resume.bin", 100 * Part)) {
			// The pause comes only after more than 20 of the 100 blocks are saved, so the resumed
			// sender needs to send at most 80 blocks.
			Assert.IsTrue(Host.Pump(delegate { return transfer.Receiver != null && transfer.Receiver.SavedSize > 20 * Part && downloads.GetNode(transfer.Receiver) != null; }));
			TransferNode node = downloads.GetNode(transfer.Receiver);
			Menu(downloads, "OnPause", node);
			Assert.IsTrue(Host.Pump(delegate { return node.Status == TransferNode.STATUS_ABORTED; }));
			FileSender paused = transfer.Sender;
			Menu(downloads, "OnResume", node);
			Assert.IsTrue(Host.Pump(delegate { return transfer.Finished; }));
			// Resuming creates a new sender rather than reusing the paused one.
			Assert.AreNotEqual(paused, transfer.Sender);
			Assert.LessOrEqual(transfer.Sender.SendedSize, 80 * Part);
		}
		Assert.AreEqual(File.ReadAllBytes(Path.Combine(Host.Home, "Shared/resume.bin")),
		                File.ReadAllBytes(Path.Combine(Host.Home, "Downloads/resume.bin")));
		// A finished download must be dropped from Incomplete.xml.
		Assert.IsFalse(File.ReadAllText(Path.Combine(Host.Home, "Incomplete.xml")).Contains("resume.bin"));
	}

	[Test]
	public void ClearCompletedRemovesFinishedRows()
	{
		// A 10-byte file finishes almost at once.
		using (Transfer transfer = Transfer.Request("/clear.bin", 10)) {
			Assert.IsTrue(Host.Pump(delegate { return transfer.Receiver != null && downloads.GetNode(transfer.Receiver) != null &&
				downloads.GetNode(transfer.Receiver).Status == TransferNode.STATUS_FINISHED; }));
			Host.Call(downloads, "OnClearCompleted", null, null);
			Assert.IsTrue(Host.Pump(delegate { return downloads.GetNode(transfer.Receiver) == null; }));
		}
	}

	[Test]
	public void TheRowMenuWithNoRowSelectedRaisesNothing()
	{
		int raised = 0;
		Niry.ObjectEventHandler count = delegate { raised++; };
		downloads.RemoveMenu += count;
		downloads.PauseMenu += count;
		downloads.ResumeMenu += count;
		// With nothing selected, none of the three handlers may raise its menu event.
		downloads.NodeSelection.UnselectAll();
		foreach (string item in new string[] { "OnRemove", "OnPause", "OnResume" })
			Host.Call(downloads, item, null, null);
		downloads.RemoveMenu -= count;
		downloads.PauseMenu -= count;
		downloads.ResumeMenu -= count;
		Assert.AreEqual(0, raised);
	}

	[Test]
	public void UnfinishedDownloadsAreListedAtStartAndAskedFor()
	{
		// 12000 bytes: blocks 0 and 2 (1760 bytes) on disk, block 1 missing
		byte[] data = File.ReadAllBytes(Host.SharedFile("old.bin", 12000));
		string saved = Path.Combine(Host.Home, "Downloads/old.bin");
		File.WriteAllBytes(saved, data);
		// Zeroes block 1 so that only block 1 differs from the shared file.
		using (FileStream stream = File.OpenWrite(saved)) {
			stream.Seek(Part, SeekOrigin.Begin);
			stream.Write(new byte[Part], 0, Part);
		}
		// The saved file is listed with blocks 0 and 2 present and the SHA1 of the full shared
		// content; a second entry matches nothing shared.
		File.WriteAllText(Path.Combine(Host.Home, "Incomplete.xml"), "<incomplete>" +
			"<file name='" + saved + "' length='12000' sha1='" + CryptoUtils.Hex(
				System.Security.Cryptography.SHA1.Create().ComputeHash(data)) + "' parts='0-0,2-2'/>" +
			"<file name='gone.bin' length='1' sha1='nobody' parts=''/></incomplete>");
		// Loading the list into the downloads pane adds a row for each entry and asks for what is
		// missing.
		IncompleteManager.Load(downloads);
		IncompleteFileInfo gone = new IncompleteFileInfo();
		gone.SHA1Sum = "nobody";
		gone.Length = 1;
		// The lookup succeeds with a fresh IncompleteFileInfo carrying only the same SHA1 and
		// length; removing that row must make it disappear.
		Menu(downloads, "OnRemove", downloads.GetNode(gone));
		Assert.IsTrue(Host.Pump(delegate { return downloads.GetNode(gone) == null; }));

		// Waits for block 1 to be fetched; then the whole file must match and the list must end
		// empty.
		Assert.IsTrue(Host.Pump(delegate { return File.ReadAllBytes(saved)[Part] == data[Part]; }));
		Assert.AreEqual(data, File.ReadAllBytes(saved));
		Assert.IsTrue(Host.Pump(delegate { return File.ReadAllText(Path.Combine(Host.Home, "Incomplete.xml")).Trim() == "<incomplete />"; }));
	}

	[Test]
	public void AnUnfinishedRowCountsItsBlocksAndABigFileItsTimeLeft()
	{
		IncompleteFileInfo info = new IncompleteFileInfo();
		info.SaveName = "x.bin";
		info.Length = 12000;
		info.SHA1Sum = "none";
		info.Parts = "0-0,2-2";
		TransferNode node = new TransferNode(info);
		node.RemoveTimeout();
		// Blocks 0 and 2 make 5120 + 1760 = 6880 bytes, which is 6880 / 1024 ≈ 6.7 KB and 6880 /
		// 12000 ≈ 57%.
		Assert.AreEqual("6.7 KB", node.Completed);
		Assert.AreEqual("57%", node.Percent);
		Assert.AreEqual(6880, info.GetCurrentSize());

		XmlRequest xml = new XmlRequest();
		xml.Attributes["id"] = "big";
		xml.Attributes["name"] = "big.bin";
		// The size is 3 GiB, which is beyond int range, and 1 MiB is set as already moved through
		// the private moved field; the time-left text must contain no minus sign.
		xml.Attributes["size"] = (3L << 30).ToString();
		FileReceiver receiver = new FileReceiver(Host.Asker, xml, Path.Combine(Host.Home, "big.bin"));
		typeof(HybridShare.Protocol.FileInfo).GetField("moved", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(receiver, 1L << 20);
		node = new TransferNode(receiver, TransferNode.STATUS_DOWNLOADING);
		node.RemoveTimeout();
		receiver.Stop();
		StringAssert.DoesNotContain("-", node.Remaining);
	}
}
