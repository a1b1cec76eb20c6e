// Stand-in for the HybridShare program and its plug-in library (see README): it loads the plug-ins,
// logs in, shows the main window and starts the peer link, as ../shared/HOST.md says.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Niry;
using Niry.Network;
using HybridShare.GUI;
using HybridShare.GUI.Dialogs;
using HybridShare.GUI.Dialogs.LoginDialog;
using HybridShare.PluginLib;
using HybridShare.Protocol;

[assembly: InternalsVisibleTo("Tests")]

namespace HybridShare.PluginLib
{
	public class PluginInfo
	{
		protected string[] authors;
		protected string version;
		protected string name;
		protected string web;
		protected int priority;
	}

	public abstract class Plugin
	{
		protected PluginInfo pluginInfo;

		public abstract void Initialize(IHybridShare iHybridShare);
		public abstract void Uninitialize();
	}

	public interface IHybridShare
	{
		event BlankEventHandler UserLogin;
		event DecisionBlankEventHandler AutoLogin;
		event BlankEventHandler MainWindowStarted;
		event BlankEventHandler LoginDialogStarted;
		Login LoginDialog { get; }
		Window MainWindow { get; }
	}

	public static class PluginManager
	{
		public static IHybridShare IHybridShare;
	}
}

namespace HybridShare.Utils
{
	public static class Paths
	{
		public static string ConfigDirectory;
	}
}

namespace HybridShare
{
	public class Program : IHybridShare
	{
		public event BlankEventHandler UserLogin;
		public event DecisionBlankEventHandler AutoLogin;
		public event BlankEventHandler MainWindowStarted;
		public event BlankEventHandler LoginDialogStarted;
		private ArrayList plugins = new ArrayList();
		private P2PManager p2pManager = new P2PManager();
		private Login login;
		private Window window;

		public Login LoginDialog {
			get { return login; }
		}

		public Window MainWindow {
			get { return window; }
		}

		public static int Main(string[] args)
		{
			Gtk.Application.Init();
			Program program = new Program();
			if (program.Start()) {
				Gtk.Application.Run();
				program.Stop();
			}
			return 0;
		}

		// Settings, plug-ins, login, main window, peer link; false when the login is cancelled
		public bool Start()
		{
			string home = Environment.GetEnvironmentVariable("HYBRIDSHARE_HOME") ??
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".hybridshare");
			Utils.Paths.ConfigDirectory = MyInfo.SettingsPath = home;
			MyInfo.SharedPaths = (Environment.GetEnvironmentVariable("HYBRIDSHARE_SHARED") ??
				Path.Combine(home, "Shared")).Split(':');
			foreach (string path in MyInfo.SharedPaths)
				Directory.CreateDirectory(path);
			Directory.CreateDirectory(Path.Combine(home, "Downloads"));

			PluginManager.IHybridShare = this;
			string dir = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "Plugins");
			foreach (string file in Directory.GetFiles(dir, "*.dll")) {
				foreach (Type type in Assembly.LoadFrom(file).GetTypes()) {
					if (type.IsPublic && !type.IsAbstract && type.IsSubclassOf(typeof(Plugin))) {
						Plugin plugin = (Plugin) Activator.CreateInstance(type);
						plugin.Initialize(this);
						plugins.Add(plugin);
					}
				}
			}

			if (!Login())
				return false;

			window = new Window();
			if (MainWindowStarted != null)
				MainWindowStarted(window);
			window.ShowAll();

			p2pManager.Start(Int32.Parse(Environment.GetEnvironmentVariable("HYBRIDSHARE_PORT") ?? "7085"),
			                 Environment.GetEnvironmentVariable("HYBRIDSHARE_PEERS") ?? "");
			CmdManager.SetProtocol(p2pManager, true);
			return true;
		}

		public void Stop()
		{
			CmdManager.SetProtocol(p2pManager, false);
			p2pManager.Stop();
			foreach (Plugin plugin in plugins)
				plugin.Uninitialize();
		}

		// Shows the user in the main window's network viewer
		internal static void ShowUser(UserInfo userInfo)
		{
			Gtk.Application.Invoke(delegate {
				PluginManager.IHybridShare.MainWindow.NetworkViewer.SetUser(userInfo);
			});
		}

		private bool Login()
		{
			if (AutoLogin != null)
				foreach (DecisionBlankEventHandler handler in AutoLogin.GetInvocationList())
					if (handler(this))
						return true;

			login = new Login();
			if (LoginDialogStarted != null)
				LoginDialogStarted(login);
			while (login.Run() == (int) Gtk.ResponseType.Ok) {
				if (ProgressDialog.CheckLogin(login.Username, login.Password, login.SecureAuthentication)) {
					if (UserLogin != null)
						UserLogin(this);
					login.Destroy();
					return true;
				}
				HybridShare.GUI.Glue.Dialogs.MessageError("Login", "Wrong user name or password.");
			}
			login.Destroy();
			return false;
		}
	}
}
