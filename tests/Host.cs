// Starts the program once for all tests, the way Main does, logged in as alice by her default
// account, with its peer link connected to itself: the two ends are two peers in one process.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using NUnit.Framework;
using Niry.Network;
using HybridShare;
using HybridShare.PluginLib;
using HybridShare.Protocol;

[SetUpFixture]
public class Host
{
	public static Program Program;
	public static string Home;
	// The peer that asks (the connecting end) and the peer that answers (the accepted end)
	public static PeerSocket Asker, Owner;

	[SetUp]
	public void Start()
	{
		Home = Path.Combine(Path.GetTempPath(), "hybridshare-tests-" + Guid.NewGuid());
		Directory.CreateDirectory(Home);
		File.WriteAllText(Path.Combine(Home, "Accounts.xml"),
			"<accounts><account name='alice' password='pw' auth='False' default='True'/></accounts>");
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		int port = ((IPEndPoint) free.LocalEndpoint).Port;
		free.Stop();
		Environment.SetEnvironmentVariable("HYBRIDSHARE_HOME", Home);
		Environment.SetEnvironmentVariable("HYBRIDSHARE_SHARED", null);
		Environment.SetEnvironmentVariable("HYBRIDSHARE_PORT", port.ToString());
		Environment.SetEnvironmentVariable("HYBRIDSHARE_PEERS", "127.0.0.1:" + port);
		Environment.SetEnvironmentVariable("HYBRIDSHARE_GROUPS", "Work=dave");

		Gtk.Application.Init();
		GLib.Timeout.Add(100, AnswerMessages);
		Program = new Program();
		Assert.IsTrue(Program.Start());
		Pump(delegate { return P2PManager.KnownPeers.Count == 2; });
		Pump(delegate { return false; }, 1);
		// alice as the Network viewer shows her asks; the other end answers
		Asker = Program.MainWindow.NetworkViewer.GetUsersOfGroup(null)[0].Peer;
		foreach (PeerSocket peer in P2PManager.KnownPeers.Values)
			if (peer != Asker)
				Owner = peer;
	}

	[TearDown]
	public void Stop()
	{
		Program.Stop();
		Directory.Delete(Home, true);
	}

	public delegate bool Condition();

	// Titles of the message dialogs shown; each is answered at once, since no person is there
	public static ArrayList Messages = ArrayList.Synchronized(new ArrayList());

	static bool AnswerMessages()
	{
		foreach (Gtk.Window window in Gtk.Window.ListToplevels()) {
			if (window is Gtk.MessageDialog && window.Visible) {
				Messages.Add(window.Title);
				((Gtk.Dialog) window).Respond(Gtk.ResponseType.Ok);
			}
		}
		return true;
	}

	// A file of random bytes at path under the shared folder
	public static string SharedFile(string path, int size)
	{
		string file = Path.Combine(Path.Combine(Home, "Shared"), path);
		Directory.CreateDirectory(Path.GetDirectoryName(file));
		byte[] data = new byte[size];
		new Random().NextBytes(data);
		File.WriteAllBytes(file, data);
		return file;
	}

	// A private field or the result of a private method, of an object or of a static class
	public static object Field(object target, string name)
	{
		Type type = (target is Type) ? (Type) target : target.GetType();
		for (; type.GetField(name, Any) == null; type = type.BaseType);
		return type.GetField(name, Any).GetValue(target is Type ? null : target);
	}

	public static object Call(object target, string name, params object[] args)
	{
		Type type = (target is Type) ? (Type) target : target.GetType();
		for (; type.GetMethod(name, Any) == null; type = type.BaseType);
		return type.GetMethod(name, Any).Invoke(target is Type ? null : target, args);
	}

	// Raises one of the program's events, as the program does
	public static object Raise(string name, object sender)
	{
		return ((Delegate) Field(Program, name)).DynamicInvoke(sender);
	}

	const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

	// Runs the main loop until the condition holds; false after the seconds given
	public static bool Pump(Condition done, double seconds = 10)
	{
		DateTime end = DateTime.Now.AddSeconds(seconds);
		while (!done()) {
			if (DateTime.Now > end)
				return false;
			while (Gtk.Application.EventsPending())
				Gtk.Application.RunIteration();
			System.Threading.Thread.Sleep(10);
		}
		return true;
	}
}

// What the transfer events tell of the file called name
public class Transfer : IDisposable
{
	public FileReceiver Receiver;
	public FileSender Sender;
	public int Parts;
	public bool Finished, DownloadAborted, UploadAborted;
	public event Niry.BlankEventHandler Part;
	string name;

	public Transfer(string name)
	{
		this.name = name;
		DownloadManager.Started += OnStarted;
		DownloadManager.ReceivedPart += OnPart;
		DownloadManager.Finished += OnFinished;
		DownloadManager.Aborted += OnAborted;
		UploadManager.Started += OnStarted;
		UploadManager.SendedPart += OnPart;
		UploadManager.Aborted += OnAborted;
	}

	public void Dispose()
	{
		DownloadManager.Started -= OnStarted;
		DownloadManager.ReceivedPart -= OnPart;
		DownloadManager.Finished -= OnFinished;
		DownloadManager.Aborted -= OnAborted;
		UploadManager.Started -= OnStarted;
		UploadManager.SendedPart -= OnPart;
		UploadManager.Aborted -= OnAborted;
	}

	// Asks the owner end for its shared file at path ("/name"), saved in Downloads
	public static Transfer Request(string path, int size)
	{
		Host.SharedFile(path.Substring(1), size);
		Transfer transfer = new Transfer(Path.GetFileName(path));
		DownloadManager.Accept(Host.Asker, 0, path, Path.Combine(Path.Combine(Host.Home, "Downloads"), path.Substring(1)));
		Cmd.RequestFile(Host.Asker, path);
		return transfer;
	}

	void OnStarted(object info)
	{
		if (((HybridShare.Protocol.FileInfo) info).Name != name)
			return;
		if (info is FileReceiver)
			Receiver = (FileReceiver) info;
		else
			Sender = (FileSender) info;
	}

	void OnPart(object info)
	{
		if (((HybridShare.Protocol.FileInfo) info).Name == name && info is FileSender) {
			Parts++;
			if (Part != null)
				Part(info);
		}
	}

	void OnFinished(object info)
	{
		Finished |= ((HybridShare.Protocol.FileInfo) info).Name == name;
	}

	void OnAborted(object info)
	{
		if (((HybridShare.Protocol.FileInfo) info).Name != name)
			return;
		if (info is FileReceiver)
			DownloadAborted = true;
		else
			UploadAborted = true;
	}
}
