// Stand-in for HybridShare's file transfers (see README): files go over the peer link in parts of
// 5120 bytes (base64), between a start and an end, and either side can abort.
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Niry;
using Niry.Network;
using Niry.Utils;

namespace HybridShare.Protocol
{
	public abstract class FileInfo
	{
		internal const int PartSize = 5120;
		internal const int STARTED = 0, PART = 1, FINISHED = 2, ABORTED = 3;
		private static int lastId = 0;

		public string Name;
		public PeerSocket Peer;
		public long Size;
		public BitArray BitArray;
		internal string Id;
		protected FileStream stream;
		protected long moved = 0;
		private DateTime started = DateTime.Now;

		protected FileInfo(PeerSocket peer, string id, string name, long size)
		{
			Peer = peer;
			Id = (id != null) ? id : Interlocked.Increment(ref lastId).ToString();
			Name = name;
			Size = size;
			BitArray = new BitArray((int) ((size + PartSize - 1) / PartSize), true);
		}

		// Bytes a second moved since the transfer started
		public long Speed {
			get {
				double seconds = (DateTime.Now - started).TotalSeconds;
				return (seconds > 0) ? (long) (moved / seconds) : 0;
			}
		}

		public void Abort()
		{
			XmlRequest xml = new XmlRequest();
			xml.FirstTag = "file-abort";
			xml.Attributes.Add("id", Id);
			xml.Attributes.Add("up", this is FileSender);
			Peer.Send(xml.GenerateXml());
			Stop();
		}

		internal void Stop()
		{
			if (Close())
				Raise(ABORTED);
		}

		// False when it was closed already
		protected bool Close()
		{
			lock (this) {
				if (stream == null)
					return false;
				stream.Close();
				stream = null;
			}
			(this is FileSender ? Peer.Senders : Peer.Receivers).Remove(Id);
			return true;
		}

		internal abstract void Raise(int what);

		// Clears the bits of the "start-end" block ranges in parts; answers the bytes newly cleared
		protected long ClearParts(string parts)
		{
			long size = 0;
			foreach (string part in parts.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
				string[] range = part.Split('-');
				for (int i = Int32.Parse(range[0]); i <= Int32.Parse(range[1]); i++) {
					if (BitArray[i])
						size += Math.Min(PartSize, Size - (long) i * PartSize);
					BitArray[i] = false;
				}
			}
			return size;
		}
	}

	public class FileSender : FileInfo
	{
		private string path;
		private string parts;

		internal FileSender(PeerSocket peer, string localPath, string path, string parts) :
			base(peer, null, System.IO.Path.GetFileName(localPath), new System.IO.FileInfo(localPath).Length)
		{
			this.path = path;
			this.parts = parts;
			stream = File.OpenRead(localPath);
			if (parts != null)
				ClearParts(parts);
		}

		public long SendedSize {
			get { return moved; }
		}

		public int SendedPercent {
			get { return (Size == 0) ? 100 : (int) (moved * 100 / Size); }
		}

		internal override void Raise(int what)
		{
			UploadManager.Raise(this, what);
		}

		// Sends the start, each part still to send, and the end, in a worker thread
		internal void Start()
		{
			Peer.Senders[Id] = this;
			Dispatch.Run(delegate {
				try {
					XmlRequest xml = new XmlRequest();
					xml.FirstTag = "file-start";
					xml.Attributes.Add("id", Id);
					xml.Attributes.Add("name", Name);
					xml.Attributes.Add("path", path);
					xml.Attributes.Add("size", Size);
					xml.Attributes.Add("sha1", Transfers.SHA1File(stream));
					if (parts != null)
						xml.Attributes.Add("parts", parts);
					Peer.Send(xml.GenerateXml());
					Raise(STARTED);

					byte[] buffer = new byte[PartSize];
					for (int i = 0; i < BitArray.Length; i++) {
						if (!BitArray[i])
							continue;
						// in the lock, so no part event comes after the end
						lock (this) {
							if (stream == null)
								return;
							stream.Seek((long) i * PartSize, SeekOrigin.Begin);
							int count = stream.Read(buffer, 0, PartSize);
							xml = new XmlRequest();
							xml.FirstTag = "file-part";
							xml.Attributes.Add("id", Id);
							xml.Attributes.Add("block", i);
							xml.BodyText = Convert.ToBase64String(buffer, 0, count);
							Peer.Send(xml.GenerateXml());
							moved += count;
							BitArray[i] = false;
							Raise(PART);
						}
						// paced, like a real link, so a transfer can be watched and stopped
						Thread.Sleep(10);
					}

					xml = new XmlRequest();
					xml.FirstTag = "file-end";
					xml.Attributes.Add("id", Id);
					Peer.Send(xml.GenerateXml());
					if (Close())
						Raise(FINISHED);
				} catch (Exception e) {
					Debug.Log("Upload {0}: {1}", Name, e.Message);
					Stop();
				}
			});
		}
	}

	public class FileReceiver : FileInfo
	{
		public string SavePath;
		public string SHA1;
		private long savedSize = 0;

		internal FileReceiver(PeerSocket peer, XmlRequest xml, string savePath) :
			base(peer, (string) xml.Attributes["id"], (string) xml.Attributes["name"],
			     Int64.Parse((string) xml.Attributes["size"]))
		{
			SavePath = savePath;
			SHA1 = (string) xml.Attributes["sha1"];
			string parts = (string) xml.Attributes["parts"];
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(savePath));
			// the parts of a file asked by checksum go into the file already there, which more
			// than one peer may be answering
			stream = new FileStream(savePath, (parts != null) ? FileMode.OpenOrCreate : FileMode.Create,
			                        FileAccess.Write, FileShare.ReadWrite);
			if (parts != null)
				SetIncompletePart(parts);
		}

		public long SavedSize {
			get { return savedSize; }
			set { savedSize = value; }
		}

		public int ReceivedPercent {
			get { return (Size == 0) ? 100 : (int) (savedSize * 100 / Size); }
		}

		// Its file was opened; it stays so after the end
		public bool IsInitialized {
			get { return true; }
		}

		// The "start-end" block ranges in parts are on disk already
		public void SetIncompletePart(string parts)
		{
			lock (this)
				savedSize += ClearParts(parts);
		}

		internal override void Raise(int what)
		{
			DownloadManager.Raise(this, what);
		}

		internal void Write(int block, byte[] data)
		{
			lock (this) {
				if (stream == null)
					return;
				stream.Seek((long) block * PartSize, SeekOrigin.Begin);
				stream.Write(data, 0, data.Length);
				if (BitArray[block])
					savedSize += data.Length;
				BitArray[block] = false;
				moved += data.Length;
				Raise(PART);
			}
		}

		internal void Finish()
		{
			if (Close())
				Raise(FINISHED);
		}
	}

	public static class DownloadManager
	{
		public static event BlankEventHandler Started, ReceivedPart, Finished, Aborted;

		// The file at path that peer sends is saved at savePath
		public static void Accept(PeerSocket peer, int id, string path, string savePath)
		{
			peer.Accepted[path] = savePath;
		}

		internal static void Raise(FileReceiver receiver, int what)
		{
			BlankEventHandler handler = (what == FileInfo.STARTED) ? Started :
				(what == FileInfo.PART) ? ReceivedPart : (what == FileInfo.FINISHED) ? Finished : Aborted;
			if (handler != null)
				handler(receiver);
		}
	}

	public static class UploadManager
	{
		public static event BlankEventHandler Started, SendedPart, Finished, Aborted;

		internal static void Raise(FileSender sender, int what)
		{
			BlankEventHandler handler = (what == FileInfo.STARTED) ? Started :
				(what == FileInfo.PART) ? SendedPart : (what == FileInfo.FINISHED) ? Finished : Aborted;
			if (handler != null)
				handler(sender);
		}
	}

	public static class ProtocolManager
	{
		public static event AcceptFileHandler AcceptFile;
		private static Hashtable asked = Hashtable.Synchronized(new Hashtable());

		// Asks peer for the blocks not in parts of its file with this checksum and size
		public static void AskFile(PeerSocket peer, string sha1, long size, string parts)
		{
			asked[sha1] = true;
			XmlRequest xml = new XmlRequest();
			xml.FirstTag = "ask-file";
			xml.Attributes.Add("sha1", sha1);
			xml.Attributes.Add("size", size);
			xml.Attributes.Add("parts", parts);
			peer.Send(xml.GenerateXml());
		}

		// Where the first handler that answers a path says, or null: refused
		internal static string GetAcceptPath(PeerSocket peer, XmlRequest xml)
		{
			if (AcceptFile == null)
				return null;
			foreach (AcceptFileHandler handler in AcceptFile.GetInvocationList()) {
				string path = handler(peer, xml);
				if (path != null)
					return path;
			}
			return null;
		}

		internal static bool WasAsked(string sha1)
		{
			return sha1 != null && asked.ContainsKey(sha1);
		}
	}

	public static class Cmd
	{
		// Asks peer for the shared file at path ("/dir/name")
		public static void RequestFile(PeerSocket peer, string path)
		{
			XmlRequest xml = new XmlRequest();
			xml.FirstTag = "get-file";
			xml.Attributes.Add("path", path);
			peer.Send(xml.GenerateXml());
		}

		// Sends a file unasked
		internal static void SendFile(PeerSocket peer, string localPath)
		{
			new FileSender(peer, localPath, "/" + Path.GetFileName(localPath), null).Start();
		}
	}

	internal static class Transfers
	{
		internal static string DownloadPath(string path)
		{
			return Path.Combine(Path.Combine(MyInfo.SettingsPath, "Downloads"), path.TrimStart('/'));
		}

		internal static string SHA1File(Stream stream)
		{
			lock (stream) {
				stream.Seek(0, SeekOrigin.Begin);
				return CryptoUtils.Hex(System.Security.Cryptography.SHA1.Create().ComputeHash(stream));
			}
		}

		// Each shared file under its path from its shared folder ("/dir/name")
		private static IEnumerable SharedFiles()
		{
			foreach (string root in MyInfo.SharedPaths) {
				if (!Directory.Exists(root))
					continue;
				foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
					yield return new string[] { file, file.Substring(root.TrimEnd('/').Length) };
			}
		}

		// The host's own transfer tags; false for any other
		internal static bool Handle(PeerSocket peer, XmlRequest xml)
		{
			string id = (string) xml.Attributes["id"];
			FileReceiver receiver = (id != null) ? peer.Receivers[id] as FileReceiver : null;
			switch (xml.FirstTag) {
			case "get-file":
				foreach (string[] file in SharedFiles()) {
					if (file[1] == (string) xml.Attributes["path"]) {
						new FileSender(peer, file[0], file[1], null).Start();
						break;
					}
				}
				return true;
			case "ask-file":
				long size = Int64.Parse((string) xml.Attributes["size"]);
				foreach (string[] file in SharedFiles()) {
					if (new System.IO.FileInfo(file[0]).Length != size)
						continue;
					using (FileStream stream = File.OpenRead(file[0])) {
						if (SHA1File(stream) != (string) xml.Attributes["sha1"])
							continue;
					}
					new FileSender(peer, file[0], file[1], (string) xml.Attributes["parts"]).Start();
					break;
				}
				return true;
			case "file-start":
				string path = (string) xml.Attributes["path"];
				string savePath = peer.Accepted[path] as string;
				peer.Accepted.Remove(path);
				if (savePath == null && xml.Attributes["parts"] != null && ProtocolManager.WasAsked((string) xml.Attributes["sha1"]))
					savePath = DownloadPath(path);
				if (savePath == null && xml.Attributes["parts"] == null)
					savePath = ProtocolManager.GetAcceptPath(peer, xml);
				if (savePath == null) {
					// refused: the sender stops
					XmlRequest refuse = new XmlRequest();
					refuse.FirstTag = "file-abort";
					refuse.Attributes.Add("id", id);
					refuse.Attributes.Add("up", false);
					peer.Send(refuse.GenerateXml());
					return true;
				}
				receiver = new FileReceiver(peer, xml, savePath);
				peer.Receivers[id] = receiver;
				receiver.Raise(FileInfo.STARTED);
				return true;
			case "file-part":
				if (receiver != null)
					receiver.Write(Int32.Parse((string) xml.Attributes["block"]), Convert.FromBase64String(xml.BodyText));
				return true;
			case "file-end":
				if (receiver != null)
					receiver.Finish();
				return true;
			case "file-abort":
				Hashtable table = Boolean.Parse((string) xml.Attributes["up"]) ? peer.Receivers : peer.Senders;
				FileInfo info = table[id] as FileInfo;
				if (info != null)
					info.Stop();
				return true;
			}
			return false;
		}
	}
}
