/*
 * Shows file transfers in a GTK node view. Each FileInfo gets one row, kept in nodes, and each
 * IncompleteFileInfo gets one row, kept in incompleteNodes, and all rows share one NodeStore. When
 * an initialized FileReceiver is added, a matching incomplete entry passes its parts and current
 * size to the receiver, and its row is dropped and handed to IncompleteManager.Delete. The resumed
 * download therefore takes the place of its leftover row. A right-click menu raises RemoveMenu,
 * PauseMenu or ResumeMenu with the selected node. Finished rows are cleared by a 60-second GLib
 * timer or by the Clear Completed item.
 */
using System;
using System.Collections;
using Gtk;
using Niry;
using Niry.GUI.Gtk2;
using HybridShare.Protocol;

namespace HybridShare.Plugins.PartialDownloads
{
	public class TransfersViewer : NodeView
	{
		public NodeStore Store {
			get { return this.store; }
		}
	
		/// <summary>
		/// Source id returned by GLib.Timeout.Add for the finished-row timer.
		/// </summary>
		internal uint timeout;
		
		public TransfersViewer() : base(new NodeStore(typeof(TransferNode)))
		{
			this.incompleteNodes = Hashtable.Synchronized(new Hashtable());
			this.nodes = Hashtable.Synchronized(new Hashtable());
		
			// The store comes through the base constructor: NodeSelection reads it from there, and
			// gtk-sharp 2.12's NodeStore setter doesn't keep it.
			this.store = base.NodeStore;
			
			this.HeadersVisible = true;
			this.Reorderable = true;
			
			this.NodeStore = this.store;
			
			this.popupMenu = new PopupMenu();
			this.popupMenu.AddImageItem(Stock.Remove, new EventHandler(this.OnRemove));

			Gtk.TreeViewColumn col;
			col = this.AppendColumn("", new CellRendererPixbuf(), "pixbuf", TransferNode.COL_PIXBUF);
		
			col = this.AppendColumn("File Name", new CellRendererText(), "text", TransferNode.COL_FILE_NAME);
			col.Resizable = true;
			
			col = this.AppendColumn("User", new CellRendererText(), "text", TransferNode.COL_USER_NAME);
			col.Resizable = true;
			
			col = this.AppendColumn("Size", new CellRendererText(), "text", TransferNode.COL_SIZE);
			col.Resizable = true;
			
			col = this.AppendColumn("Completed", new CellRendererText(), "text", TransferNode.COL_COMPLETED);
			col.Resizable = true;
			
			col = this.AppendColumn("Speed", new CellRendererText(), "text", TransferNode.COL_SPEED);
			col.Resizable = true;
			
			// Progress is drawn from a bit array rather than a store column, so BitArrayData hands
			// each row's TransferNode.Progress to the renderer.
			col = this.AppendColumn("Progress", new CellRendererBitArray(), new NodeCellDataFunc(this.BitArrayData));
			col.Resizable = true;
			
			col = this.AppendColumn("%", new CellRendererText(), "text", TransferNode.COL_PERCENT);
			col.Resizable = true;
			
			col = this.AppendColumn("Status", new CellRendererText(), "text", TransferNode.COL_STATUS);
			col.Resizable = true;
			
			col = this.AppendColumn("Time Remaining", new CellRendererText(), "text", TransferNode.COL_REMAINING);
			col.Resizable = true;
			
			this.timeoutRet = true;
			// Fires every 60000 ms; GLib keeps the timer only while RemoveFinishedTimeout returns
			// true.
			this.timeout = GLib.Timeout.Add(60000, new GLib.TimeoutHandler(this.RemoveFinishedTimeout));
		}
		
		/// <summary>
		/// Returned by RemoveFinishedTimeout: while true, each tick clears finished rows; set to
		/// false, the next tick does nothing and the timer ends.
		/// </summary>
		internal bool timeoutRet = true;
		
		/// <summary>
		/// The exact-type test means only a FileReceiver itself, not a subclass, gets the
		/// initialization check and incomplete-entry merge. An uninitialized receiver adds no row,
		/// and a FileInfo already present is ignored.
		/// </summary>
		public void Add(FileInfo fileInfo)
		{
			lock (this.nodes) {
				if (fileInfo.GetType() == typeof(FileReceiver)) {
					if (!((FileReceiver)fileInfo).IsInitialized)
						return;
						
					this.RemoveIncomplete((FileReceiver)fileInfo);
				}
				
				if (!this.nodes.ContainsKey(fileInfo)) {
					TransferNode fileNode = new TransferNode(fileInfo);
					
					this.nodes.Add(fileInfo, fileNode);
					this.store.AddNode(fileNode);
				}
			}
		}
		
		/// <summary>
		/// Same steps as Add(FileInfo), but the new node starts with the given status text.
		/// </summary>
		public void Add(FileInfo fileInfo, string status)
		{
			lock (this.nodes) {
				if (fileInfo.GetType() == typeof(FileReceiver)) {
					if (!((FileReceiver)fileInfo).IsInitialized)
						return;
						
					this.RemoveIncomplete((FileReceiver)fileInfo);
				}
				
				if (!this.nodes.ContainsKey(fileInfo)) {
					TransferNode fileNode = new TransferNode(fileInfo, status);
					
					this.nodes.Add(fileInfo, fileNode);
					this.store.AddNode(fileNode);
				}
			}
		}
		
		/// <summary>
		/// Locks incompleteNodes so the contains check and the add happen together; a key already
		/// present adds nothing.
		/// </summary>
		public void Add(IncompleteFileInfo fileInfo)
		{
			lock (this.incompleteNodes) {
				if (!this.incompleteNodes.ContainsKey(fileInfo)) {
					TransferNode incompleteNode = new TransferNode(fileInfo);
					this.store.AddNode(incompleteNode);

					this.incompleteNodes.Add(fileInfo, incompleteNode);
				}
			}	
		}
		
		/// <summary>
		/// Returns null for a FileInfo that has no row.
		/// </summary>
		public TransferNode GetNode(FileInfo fileInfo)
		{		
			if (this.nodes.ContainsKey(fileInfo))
				return (TransferNode)this.nodes[fileInfo];
																	
			return null;			
		}
		
		public TransferNode GetNode(IncompleteFileInfo fileInfo)
		{
			if (this.incompleteNodes.ContainsKey(fileInfo))
				return (TransferNode)this.incompleteNodes[fileInfo];
				
			return null;
		}
		
		/// <summary>
		/// Stops the node's own timeout before dropping the row; the key is removed from nodes even
		/// when no node was found.
		/// </summary>
		public void Remove(FileInfo fileInfo)
		{
			TransferNode node = this.GetNode(fileInfo);
			
			if (node != null) {
				node.RemoveTimeout();
				this.store.RemoveNode(node);
			}
					
			this.nodes.Remove(fileInfo);
		}
		
		public void Remove(IncompleteFileInfo fileInfo)
		{
			TransferNode node = this.GetNode(fileInfo);
			
			if (node != null) {
				node.RemoveTimeout();
				this.store.RemoveNode(node);
			}
			
			this.incompleteNodes.Remove(fileInfo);
		}
		
		public void AddMenuPause()
		{
			this.popupMenu.AddImageItem("Pause", new EventHandler(this.OnPause));	
		}
		
		public void AddMenuResume()
		{
			this.popupMenu.AddImageItem("Resume", new EventHandler(this.OnResume));	
		}
		
		public void AddMenuClearCompleted()
		{
			this.popupMenu.AddImageItem("Clear Completed", new EventHandler(this.OnClearCompleted));	
		}
		
		/// <summary>
		/// On right click (button 3) the menu opens, and a click on an already selected row returns
		/// true. Base handling is then skipped, so the current selection stays as it is. Any other
		/// press goes to the base handler.
		/// </summary>
		protected override bool OnButtonPressEvent(Gdk.EventButton evnt)
		{
			if (evnt.Button == 3) {
				this.ShowPopup();
				
				Gtk.TreePath path;
				this.GetPathAtPos((int)evnt.X, (int)evnt.Y, out path);
				
				if (path != null && this.Selection.PathIsSelected(path))
					return true;
			}
			
			return base.OnButtonPressEvent(evnt);
		}
		
		private void BitArrayData(TreeViewColumn tree_column, CellRenderer cell, ITreeNode node)
		{
			((CellRendererBitArray)cell).BitArray = ((TransferNode)node).Progress;
		}
		
		/// <summary>
		/// Builds an IncompleteFileInfo from the receiver and scans the keys with Equals, so a
		/// match depends only on Equals and not on hash codes. The parts and saved size are copied
		/// to the receiver before the entry is removed and deleted.
		/// </summary>
		private void RemoveIncomplete(FileReceiver fileRecv)
		{
			if (this.incompleteNodes.Keys == null)
				return;

			IncompleteFileInfo src = IncompleteFileInfo.GetFileInfo(fileRecv);
			
			IncompleteFileInfo info = null;
			
			foreach (IncompleteFileInfo tmpInfo in this.incompleteNodes.Keys) {
				if (tmpInfo.Equals(src)) {
					info = tmpInfo;
					break;
				}
			}
					
			if (info != null) {
				fileRecv.SetIncompletePart(info.Parts);
				fileRecv.SavedSize = info.GetCurrentSize();
				
				this.Remove(info);
				IncompleteManager.Delete(info);
			}
		}
		
		/// <summary>
		/// Runs on the GLib main loop at each timer tick.
		/// </summary>
		private bool RemoveFinishedTimeout()
		{
			if (this.timeoutRet) {
				this.RemoveFinished();
			}
			
			return this.timeoutRet;
		}
		
		/// <summary>
		/// Does nothing when no node is selected; otherwise passes only NodeSelection.SelectedNode
		/// to the handlers.
		/// </summary>
		private void OnRemove(object sender, EventArgs args)
		{
			if (this.NodeSelection.SelectedNode == null)
				return;
			
			if (RemoveMenu != null)
				RemoveMenu(this, this.NodeSelection.SelectedNode);
		}
		
		private void OnPause(object sender, EventArgs args)
		{
			if (this.NodeSelection.SelectedNode == null)
				return;
			
			if (this.PauseMenu != null)
				this.PauseMenu(this, this.NodeSelection.SelectedNode);
		}
		
		private void OnResume(object sender, EventArgs args)
		{
			if (this.NodeSelection.SelectedNode == null)
				return;
			
			if (ResumeMenu != null)
				ResumeMenu(this, this.NodeSelection.SelectedNode);
		}
		
		private void OnClearCompleted(object sender, EventArgs args)
		{
			// Queues the clearing on the GTK main loop instead of running it inside the menu
			// callback.
			Gtk.Application.Invoke(delegate {
				this.RemoveFinished();
			});
		}
		
		private void ShowPopup()
		{
			if (this.popupMenu != null) {
				this.popupMenu.Popup();
				this.popupMenu.ShowAll();
			}
		}
		
		private void RemoveFinished()
		{
			// Entries are copied to an array first because Remove deletes from nodes, and
			// removing from a Hashtable while enumerating it throws.
			DictionaryEntry[] dic = new DictionaryEntry[this.nodes.Count];
			this.nodes.CopyTo(dic, 0);
			
			foreach (DictionaryEntry entry in dic) {
				TransferNode node = entry.Value as TransferNode;
				
				// Only the nodes table is scanned, so incomplete rows are never cleared here.
				if (node.Status == TransferNode.STATUS_FINISHED)
					this.Remove((FileInfo)entry.Key);
			}
		}
		
		
		/// <summary>
		/// Raised with the viewer as sender and the selected TransferNode.
		/// </summary>
		public event ObjectEventHandler RemoveMenu;
		public event ObjectEventHandler ResumeMenu;
		public event ObjectEventHandler PauseMenu;
		
		/// <summary>
		/// Maps IncompleteFileInfo to its TransferNode. The synchronized wrapper serializes single
		/// calls, and Add also locks the table so its check-then-add pair is not split.
		/// </summary>
		private Hashtable incompleteNodes;
		
		/// <summary>
		/// Maps FileInfo to its TransferNode; RemoveFinished reads its Status to find finished
		/// rows.
		/// </summary>
		private Hashtable nodes;
		
		private PopupMenu popupMenu;
		
		private NodeStore store;
	}
}
