// Starts the program once for all tests, the way Main does, logged in as alice by her default
// account, with its peer link connected to itself: the two ends are two peers in one process.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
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
		Program = new Program();
		Assert.IsTrue(Program.Start());
		Pump(delegate { return P2PManager.KnownPeers.Count == 2; });
		foreach (PeerSocket peer in P2PManager.KnownPeers.Values) {
			if (Asker == null)
				Asker = peer;
			else
				Owner = peer;
		}
	}

	[TearDown]
	public void Stop()
	{
		Program.Stop();
		Directory.Delete(Home, true);
	}

	public delegate bool Condition();

	// Runs the main loop until the condition holds; false after 10 seconds
	public static bool Pump(Condition done)
	{
		DateTime end = DateTime.Now.AddSeconds(10);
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
