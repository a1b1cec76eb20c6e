using System.IO;
using NUnit.Framework;
using Niry.Utils;
using HybridShare.Protocol;

[TestFixture]
public class TransfersTest
{
	const int Part = 5120;

	[Test]
	public void ARequestedFileArrivesWhole()
	{
		using (Transfer transfer = Transfer.Request("/docs/whole.bin", 3 * Part + 100)) {
			Assert.IsTrue(Host.Pump(delegate { return transfer.Finished; }));
			Assert.AreEqual(File.ReadAllBytes(Path.Combine(Host.Home, "Shared/docs/whole.bin")),
			                File.ReadAllBytes(Path.Combine(Host.Home, "Downloads/docs/whole.bin")));
			Assert.AreEqual(4, transfer.Parts);
			Assert.AreEqual(100, transfer.Receiver.ReceivedPercent);
		}
	}

	[Test]
	public void AnAbortReachesBothSides()
	{
		using (Transfer transfer = Transfer.Request("/abort.bin", 100 * Part)) {
			Assert.IsTrue(Host.Pump(delegate { return transfer.Receiver != null && transfer.Parts > 2; }));
			transfer.Receiver.Abort();
			Assert.IsTrue(Host.Pump(delegate { return transfer.DownloadAborted && transfer.UploadAborted; }));
			Assert.IsFalse(transfer.Finished);
			Assert.Less(transfer.Parts, 100);
		}
	}

	[Test]
	public void AskFileSendsOnlyTheMissingBlocks()
	{
		string file = Host.SharedFile("ask.bin", 20 * Part - 10);
		byte[] data = File.ReadAllBytes(file);
		string saved = Path.Combine(Host.Home, "Downloads/ask.bin");
		using (FileStream stream = File.Create(saved))
			stream.Write(data, 0, 10 * Part);
		using (Transfer transfer = new Transfer("ask.bin")) {
			string sha1;
			using (FileStream stream = File.OpenRead(file))
				sha1 = CryptoUtils.Hex(System.Security.Cryptography.SHA1.Create().ComputeHash(stream));
			ProtocolManager.AskFile(Host.Asker, sha1, data.Length, "0-9");
			Assert.IsTrue(Host.Pump(delegate { return transfer.Finished; }));
			Assert.AreEqual(10, transfer.Parts);
			Assert.AreEqual(data, File.ReadAllBytes(saved));
		}
	}
}
