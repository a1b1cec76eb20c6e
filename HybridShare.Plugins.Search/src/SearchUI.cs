/*
 * Builds the notebook page for one search: a search bar with a text entry and a Find/Stop button,
 * a MoreOptionsBar of filters, and a SearchViewer of results. The button's label doubles as state,
 * so Stop means a search is running. Starting a search clears old results and sends a "search"
 * request with this tab's id and the filter values. Stopping sends "search-stop" with the same id.
 * Each request goes either to one chosen user or to every online user of the chosen group. Save
 * requests from the viewer become file downloads.
 */
using System;
using Gtk;
using HybridShare.GUI.Glue;
using HybridShare.Protocol;
using Niry.Network;
using Niry.Utils;
using TextUtils = Niry.Utils.TextUtils;

namespace HybridShare.Plugins.Search
{
	public class SearchUI : VBox
	{
		private SearchViewer resultViewer;
		private MoreOptionsBar extraOpts;
		private Button buttonSearch;
		private Label labelSearch;
		private Entry entrySearch;
		/// <summary>
		/// Assigned by SearchManager and sent as "id", so results come back to this tab.
		/// </summary>
		private uint id;

		public SearchUI (uint id) : base (false, 2)
		{
			this.id = id;
			this.BorderWidth = 2;

			InitSearchBar ();
			extraOpts = new MoreOptionsBar ();
			this.PackStart (extraOpts, false, false, 2);
			resultViewer = new SearchViewer ();
			resultViewer.SaveFile += new HybridShare.GUI.SendFileHandler (OnSaveFile);
			this.PackStart (resultViewer, true, true, 2);
		}

		public uint Id { get { return id; } }

		public UserInfo User {
			set {
				extraOpts.SetDefaultUser (value);
			}
		}

		public SearchViewer ResultViewer {
			get { return resultViewer; }
		}

		public void Stop ()
		{
			// Sends a stop only while a search is running; SearchManager calls this when the tab
			// is closed.
			if (buttonSearch.Label == Gtk.Stock.Stop)
				SendSearchStop ();
		}

		private void OnSaveFile (object obj, object info, string path)
		{
			Gtk.Application.Invoke (delegate {
				UserInfo userInfo = info as UserInfo;
				PeerSocket peer = userInfo.Peer;

				// Substring(1) drops the first character of the remote path, so "/a/b.txt" becomes
				// "a/b.txt". A null result from the dialog means no download is started.
				string new_path = Dialogs.FileAlreadyInUse (path.Substring (1));
				if (new_path != null) {
					DownloadManager.Accept (peer, 0, path, new_path);
					Cmd.RequestFile (peer, path);
				}
			});
		}

		private void OnSearchClick (object sender, EventArgs args)
		{
			Gtk.Application.Invoke (delegate {

				// Pressing Enter in the entry runs this same handler, so it also stops a running
				// search.
				if (buttonSearch.Label == Gtk.Stock.Stop) {
					buttonSearch.Label = Gtk.Stock.Find;
					extraOpts.Sensitive = true;
					entrySearch.Sensitive = true;
					SendSearchStop ();
				} else {
					// An empty query leaves the page unchanged.
					if (TextUtils.IsEmpty (entrySearch.Text))
						return;

					buttonSearch.Label = Gtk.Stock.Stop;
					extraOpts.Sensitive = false;
					entrySearch.Sensitive = false;
					// Results from the previous search are cleared before the new request is sent.
					resultViewer.Store.Clear ();
					SendSearch ();
				}
			});
		}

		private void InitSearchBar ()
		{
			HBox hboxSearch = new HBox (false, 2);
			this.PackStart (hboxSearch, false, false, 2);

			labelSearch = new Label ("Name Contains:");
			hboxSearch.PackStart (labelSearch, false, false, 0);

			entrySearch = new Entry ();
			hboxSearch.PackStart (entrySearch, true, true, 0);

			buttonSearch = new Button (Gtk.Stock.Find);
			buttonSearch.Relief = ReliefStyle.None;
			hboxSearch.PackStart (buttonSearch, false, false, 0);

			buttonSearch.Clicked += new EventHandler (OnSearchClick);
			entrySearch.Activated += new EventHandler (OnSearchClick);
		}

		private void SendSearch ()
		{
			XmlRequest xml = new XmlRequest ();
			xml.FirstTag = "search";
			xml.Attributes.Add ("id", id);
			xml.Attributes.Add ("what", entrySearch.Text);
			xml.Attributes.Add ("file-type", extraOpts.GetFileType ());
			xml.Attributes.Add ("size-type", extraOpts.GetSizeType ());
			xml.Attributes.Add ("size-unit", extraOpts.GetSizeUnit ());
			xml.Attributes.Add ("size", extraOpts.GetSize ());
			SendTo (xml.GenerateXml ());
		}

		private void SendSearchStop ()
		{
			XmlRequest xml = new XmlRequest ();
			xml.FirstTag = "search-stop";
			xml.Attributes.Add ("id", id);
			SendTo (xml.GenerateXml ());
		}

		private void SendTo (string xml)
		{
			UserInfo userInfo = extraOpts.GetUser ();

			// Sending to just one user is not null
			if (userInfo != null) {
				userInfo.Peer.Send (xml);
			} else {
				GUI.NetworkViewer networkViewer = PluginLib.PluginManager.IHybridShare.MainWindow.NetworkViewer;
				string group = extraOpts.GetGroup ();
				// "Any" is turned into null before the group lookup.
				if (group == "Any")
					group = null;

				UserInfo[] users = networkViewer.GetUsersOfGroup (group);
				if (users == null)
					return;

				// Offline users are skipped; every online user of the group gets the same XML.
				foreach (UserInfo user in users) {
					if (!user.IsOnline) continue;
					user.Peer.Send (xml);
				}
			}
		}
	}
}
