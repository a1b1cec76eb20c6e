// Stand-in for HybridShare's peer protocol and Niry.Network (see README): a TCP link between copies
// on this machine, one XML element a line, with the members the plug-ins call.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Niry;
using Niry.Utils;
using HybridShare.Protocol;

namespace Niry.Network
{
	public class PeerSocket
	{
		public object Info;
		internal Hashtable Senders = Hashtable.Synchronized(new Hashtable());
		internal Hashtable Receivers = Hashtable.Synchronized(new Hashtable());
		internal Hashtable Accepted = Hashtable.Synchronized(new Hashtable());
		private TcpClient client;
		private StreamWriter writer;

		internal PeerSocket(TcpClient client)
		{
			this.client = client;
			writer = new StreamWriter(client.GetStream());
			writer.AutoFlush = true;

			XmlRequest xml = new XmlRequest();
			xml.FirstTag = "hello";
			xml.Attributes.Add("name", MyInfo.GetInstance().Name);
			xml.Attributes.Add("secure", MyInfo.GetInstance().SecureAuthentication);
			Send(xml.GenerateXml());
			Dispatch.Run(Receive);
		}

		public void Send(string xml)
		{
			lock (writer) {
				try {
					writer.WriteLine(xml);
				} catch (Exception e) { Debug.Log("Send: {0}", e.Message); }
			}
		}

		internal void Close()
		{
			client.Close();
		}

		private void Receive()
		{
			try {
				StreamReader reader = new StreamReader(client.GetStream());
				string line;
				while ((line = reader.ReadLine()) != null) {
					try {
						CmdManager.Handle(this, XmlRequest.Parse(line));
					} catch (Exception e) { Debug.Log("Peer: {0}", e); }
				}
			} catch (Exception e) { Debug.Log("Peer closed: {0}", e.Message); }

			// the peer is gone: so are its transfers
			P2PManager.KnownPeers.Remove(this);
			foreach (HybridShare.Protocol.FileInfo info in new ArrayList(Senders.Values))
				info.Stop();
			foreach (HybridShare.Protocol.FileInfo info in new ArrayList(Receivers.Values))
				info.Stop();
			if (Info != null) {
				((UserInfo) Info).IsOnline = false;
				HybridShare.Program.ShowUser((UserInfo) Info);
			}
		}
	}

	public class P2PManager
	{
		public static Hashtable KnownPeers = Hashtable.Synchronized(new Hashtable());
		private static TcpListener listener;

		public static bool IsListening()
		{
			return listener != null;
		}

		// Listens on 127.0.0.1:port and connects to each "host:port" of peers
		internal void Start(int port, string peers)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			TcpListener current = listener;
			Dispatch.Run(delegate {
				try {
					while (true)
						new PeerSocket(current.AcceptTcpClient());
				} catch (Exception) {}
			});

			foreach (string peer in peers.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
				string[] hostPort = peer.Split(':');
				try {
					new PeerSocket(new TcpClient(hostPort[0], Int32.Parse(hostPort[1])));
				} catch (Exception e) { Debug.Log("Connect {0}: {1}", peer, e.Message); }
			}
		}

		internal void Stop()
		{
			listener.Stop();
			listener = null;
			foreach (PeerSocket peer in new ArrayList(KnownPeers.Values))
				peer.Close();
		}
	}
}

namespace HybridShare.Protocol
{
	using Niry.Network;

	public delegate void SetProtocolEventHandler(P2PManager p2pManager);
	public delegate void ProtocolHandler(PeerSocket peer, XmlRequest xml);
	public delegate string AcceptFileHandler(PeerSocket peer, XmlRequest xml);

	public class UserInfo
	{
		public string Name;
		public bool IsOnline;
		public bool SecureAuthentication;
		public PeerSocket Peer;

		public string GetName()
		{
			return Name;
		}
	}

	public static class MyInfo
	{
		private static UserInfo instance = new UserInfo();
		public static string[] SharedPaths;
		public static string SettingsPath;

		public static UserInfo GetInstance()
		{
			return instance;
		}
	}

	public class XmlRequest
	{
		public string FirstTag;
		public string BodyText;
		public Hashtable Attributes = new Hashtable();

		// One line: <FirstTag attribute="value"...>BodyText</FirstTag>
		public string GenerateXml()
		{
			StringWriter text = new StringWriter();
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.OmitXmlDeclaration = true;
			settings.NewLineHandling = NewLineHandling.Entitize;
			using (XmlWriter writer = XmlWriter.Create(text, settings)) {
				writer.WriteStartElement(FirstTag);
				foreach (DictionaryEntry entry in Attributes)
					writer.WriteAttributeString((string) entry.Key, entry.Value.ToString());
				if (BodyText != null)
					writer.WriteString(BodyText);
				writer.WriteEndElement();
			}
			return text.ToString();
		}

		public static XmlRequest Parse(string line)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(line);

			XmlRequest xml = new XmlRequest();
			xml.FirstTag = doc.DocumentElement.Name;
			xml.BodyText = doc.DocumentElement.InnerText;
			foreach (XmlAttribute attribute in doc.DocumentElement.Attributes)
				xml.Attributes[attribute.Name] = attribute.Value;
			return xml;
		}
	}

	public static class CmdManager
	{
		public static event SetProtocolEventHandler AddProtocolEvent;
		public static event SetProtocolEventHandler DelProtocolEvent;
		public static event ProtocolHandler UnknownEvent;

		internal static void SetProtocol(P2PManager p2pManager, bool add)
		{
			SetProtocolEventHandler handler = add ? AddProtocolEvent : DelProtocolEvent;
			if (handler != null)
				handler(p2pManager);
		}

		internal static void Handle(PeerSocket peer, XmlRequest xml)
		{
			if (xml.FirstTag == "hello") {
				UserInfo userInfo = new UserInfo();
				userInfo.Name = (string) xml.Attributes["name"];
				userInfo.SecureAuthentication = Boolean.Parse((string) xml.Attributes["secure"]);
				userInfo.IsOnline = true;
				userInfo.Peer = peer;
				peer.Info = userInfo;
				P2PManager.KnownPeers[peer] = peer;
				Program.ShowUser(userInfo);
			} else if (!Transfers.Handle(peer, xml) && UnknownEvent != null) {
				UnknownEvent(peer, xml);
			}
		}
	}
}
