/*
 * Holds the search state at process level: the search tabs this client opened, keyed by tab id,
 * and the Finders run for remote peers, grouped by peer. Initialize must run before any other
 * member, and Uninitialize stops every Finder and closes every tab. An incoming "search" starts a
 * Finder for the sending peer, "search-result" adds a row to the tab whose id it carries, and
 * "search-stop" stops a matching Finder. Tab ids come from a counter that restarts at zero once no
 * search tabs remain.
 */
using System;
using System.Collections;

using Gtk;
using HybridShare.GUI;
using HybridShare.PluginLib;
using Niry;
using Niry.Network;
using Niry.Utils;
using HybridShare.Protocol;

namespace HybridShare.Plugins.Search
{
	public static class SearchManager
	{
		private static NotebookViewer notebookViewer;
		/// <summary>
		/// Keyed by PeerSocket; each value is an ArrayList of the Finders running for that peer.
		/// </summary>
		private static HashList findersList;
		private static Hashtable searchTabs;
		/// <summary>
		/// The next tab id. The tab sends it as "id" in its requests, and replies carrying it are
		/// routed back to that tab.
		/// </summary>
		private static uint sid;

		public static event ThreeObjectEventHandler FileArrived;

		public static void Initialize (IHybridShare iHybridShare)
		{
			sid = 0;
			findersList = new HashList ();
			searchTabs = Hashtable.Synchronized (new Hashtable ());

			notebookViewer = iHybridShare.MainWindow.NotebookViewer;
			notebookViewer.TabRemoved += new ObjectEventHandler (OnSearchFrameRemoved);
		}

		public static void Uninitialize ()
		{
			// A null table means Initialize has not run or Uninitialize already ran, so the call
			// does nothing.
			if (searchTabs == null)
				return;

			foreach (ArrayList list in findersList.Values)
				foreach (Finder finder in list)
					finder.Stop ();
			findersList.Clear ();
			findersList = null;

			foreach (SearchUI frame in searchTabs.Values) {
				if (frame == null)
					continue;
				notebookViewer.RemoveCustom (frame);
			}
			searchTabs.Clear ();
			searchTabs = null;

			sid = 0;
			notebookViewer.TabRemoved -= new ObjectEventHandler (OnSearchFrameRemoved);
			notebookViewer = null;
		}

		/// <summary>
		/// Adds a tab to the hybrisShare Notebook of type Search.SearchUI
		/// </summary>
		/// <returns>returns the created SearchUI object</returns>
		public static SearchUI AddSearchTab ()
		{
			return AddSearchTab (null);
		}

		public static SearchUI AddSearchTab (UserInfo userInfo)
		{
			// Post-increment gives the first tab id 0 and the next id 1. Hashtable.Add throws on a
			// duplicate key, and ids are reused only after the table becomes empty.
			SearchUI frame = new SearchUI (sid++);
			searchTabs.Add (frame.Id, frame);

			if (userInfo != null)
				frame.User = userInfo;

			Gtk.Image image = new Gtk.Image ("Search", Gtk.IconSize.Menu);
			notebookViewer.AppendCustom (frame, "Search", image);
			notebookViewer.SetCurrentPage (frame);

			return frame;
		}

		public static void Search (PeerSocket peer, uint id, XmlRequest xml)
		{
			// Any Finder with this id that is already running for this peer is stopped first, so a
			// repeated request replaces the earlier one rather than running beside it.
			SearchStop (peer, id);
			Finder finder = new Finder (peer, xml);
			finder.Start ();
			findersList.Add (peer, finder);
		}

		public static void SearchResult (PeerSocket peer, uint id, XmlRequest xml)
		{
			// Results for a closed or unknown tab id are dropped.
			SearchUI frame = LookupSearchTab (id);
			if (frame == null)
				return;

			UserInfo userInfo = peer.Info as UserInfo;
			bool isDir;
			// isDir must parse as a Boolean ("True" or "False", in any case); otherwise the result
			// is dropped.
			if (!Boolean.TryParse (xml.Attributes["isDir"] as string, out isDir))
				return;
			string path = xml.Attributes["path"] as string;
			if (path == null || path.Length == 0)
				return;
			if (isDir) {
				frame.ResultViewer.Store.AddDirectory (userInfo, path);
			} else {
				frame.ResultViewer.Store.AddFile (userInfo, path);
				// Only files raise FileArrived, passing the tab, the user and the remote path;
				// directories do not.
				if (FileArrived != null)
					FileArrived (frame, userInfo, path);
			}
		}

		public static void SearchStop (PeerSocket peer, uint id)
		{
			Finder finder = GetFinderById (peer, id);
			if (finder == null)
				return;

			finder.Stop ();
			findersList.Remove (peer, finder);
		}


		private static void OnSearchFrameRemoved (object o, object page)
		{
			Gtk.Application.Invoke (delegate {
				// The removed page can be any notebook tab, so only SearchUI pages registered here
				// are stopped and removed. Stop sends "search-stop" if the search is still
				// running.
				if (searchTabs.ContainsValue (page)) {
					SearchUI frame = page as SearchUI;
					frame.Stop ();
					searchTabs.Remove (frame.Id);
				}
				if (searchTabs.Count == 0)
					sid = 0;
			});
		}



		private static Finder GetFinderById (PeerSocket peer, uint id)
		{
			ArrayList list = findersList [peer] as ArrayList;
			if (list != null) {
				foreach (Finder finder in list) {
					if (finder.Id == id)
						return finder;
				}
			}
			return null;
		}

		private static SearchUI LookupSearchTab (uint sid)
		{
			// A Hashtable compares boxed uint keys by value; an unknown id returns null.
			return searchTabs [sid] as SearchUI;
		}
	}
}
