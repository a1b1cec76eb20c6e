// Transfer node which has all information about transfers and related elements

using System;
using System.Collections;
using Gdk;
using GLib;
using Gtk;
using HybridShare.GUI;
using HybridShare.Protocol;
using Niry.GUI.Gtk2;
using Niry.Network;
using Niry.Utils;
using FileUtils = Niry.Utils.FileUtils;
using Timeout = GLib.Timeout;

namespace HybridShare.Plugins.PartialDownloads
{
	/// <summary>
	/// Node to be used in TreeStore
	/// </summary>
	[TreeNode (ListOnly=true)]
	public class TransferNode : TreeNode 
	{
		// Fields[n] = Info to send to TreeStore
		public const int COL_PIXBUF = 0;
		public const int COL_FILE_NAME = 1;
		public const int COL_USER_NAME = 2;
		public const int COL_SIZE = 3;
		public const int COL_COMPLETED = 4;
		public const int COL_SPEED = 5;
		public const int COL_PROGRESS = 6;
		public const int COL_PERCENT = 7;
		public const int COL_STATUS = 8;
		public const int COL_REMAINING = 9;
		public const int COL_FILE_INFO = 10;
		
		public const string STATUS_DOWNLOADING = "Downloading";
		public const string STATUS_UPLOADING = "Uploading";
		public const string STATUS_FINISHED = "Finished";
		public const string STATUS_ABORTED = "Aborted";
		public const string STATUS_WAITING = "Waiting";
		public const string STATUS_NONE = "";
		
		Pixbuf pixbuf;
		string fileName;
		string userName;
		string size;
		string completed;
		string speed;
		BitArray progress;
		string percent;
		string status;
		string remaining;
		
		object fileInfo;
		internal long byteToEnd;
		internal int byteSpeed = -1;
		internal uint timeout;
		internal bool timeoutRet = true;
		
		/// <summary>
		/// Both FileInfo constructors refresh the row every 4 seconds until timeoutRet turns false.
		/// </summary>
		public TransferNode (FileInfo fileInfo) : this (fileInfo, STATUS_NONE)
		{
		}
		
		public TransferNode (FileInfo fileInfo, string status)
		{
			Setup (fileInfo, status);
			
			// Update node every 4 seconds
			timeoutRet = true;
			// The GLib timeout keeps a reference to this node, so it stays scheduled until
			// RemoveTimeout or the finalizer clears timeoutRet and the handler returns false.
			timeout = Timeout.Add (4000, new TimeoutHandler (UpdateTimeout));
		}
		
		/// <summary>
		/// Row for a saved unfinished download: no peer, speed or status, and progress rebuilt from
		/// the saved part list.
		/// </summary>
		public TransferNode (IncompleteFileInfo fileInfo)
		{
			string file = System.IO.Path.GetFileName (fileInfo.SaveName);
			string ext = FileUtils.GetExtension (file);
			pixbuf = StockIcons.GetFileIconPixbuf (TextUtils.UpFirstChar (ext), 20);
			this.fileName = file;
			this.userName = "";
			this.size = FileUtils.GetSizeString (fileInfo.Length);
			long completedSize = 0;
			progress = GenerateBitArray (fileInfo.Parts, fileInfo.Length, out completedSize);
			this.completed = FileUtils.GetSizeString (completedSize);
			this.speed = "";
			// Percent of bytes still missing is subtracted out, e.g. 5120 left of 20480 gives 75%.
			this.percent = ((int)((float)completedSize / fileInfo.Length * 100)).ToString () + '%';
			this.status = "";
			this.remaining = "";
			this.fileInfo = fileInfo;
			
			// Send searches to available peers every 2 mins
			RequestIncompletePart ();
			timeoutRet = true;
			timeout = Timeout.Add (120000, new TimeoutHandler (RequestIncompletePart));
		}
		
		[TreeNodeValue (Column=COL_PIXBUF)]
		public Pixbuf Pixbuf {
			get { return pixbuf; }
		}
		
		[TreeNodeValue (Column=COL_FILE_NAME)]
		public string FileName {
			get { 
				return fileName;
			}
		}
		
		[TreeNodeValue (Column=COL_USER_NAME)]
		public string UserName {
			get { return userName; }
		}
		
		[TreeNodeValue (Column=COL_SIZE)]
		public string Size {
			get { return size; }
		}
		
		[TreeNodeValue (Column=COL_COMPLETED)]
		public string Completed {
			get { return completed; }
		}
		
		[TreeNodeValue (Column=COL_SPEED)]
		public string Speed {
			get { return speed; }
		}
		
		[TreeNodeValue (Column=COL_PROGRESS)]
		public BitArray Progress {
			get { return progress; }
		}
		
		[TreeNodeValue (Column=COL_PERCENT)]
		public string Percent {
			get { return percent; }
		}
		
		[TreeNodeValue (Column=COL_STATUS)]
		public string Status {
			get { return status; }
		}
		
		[TreeNodeValue (Column=COL_REMAINING)]
		public string Remaining {
			get { return remaining; }
		}
		
		[TreeNodeValue (Column=COL_FILE_INFO)]
		public object FileInfo {
			get { return fileInfo; }
		}
		
		/// <summary>
		/// The finalizer only clears the flag; since the timeout holds the node, RemoveTimeout is
		/// what stops it in practice.
		/// </summary>
		~TransferNode ()
		{
			// Makes timeout stop
			timeoutRet = false;
		}
		
		public void UpdateSpeed ()
		{
			FileInfo fi = (FileInfo)fileInfo;
			
			if (status == STATUS_FINISHED || status == STATUS_ABORTED) {
				speed = ""; 
				byteSpeed = 0;
				return;
			}
			
			Type type = fi.GetType ();
			if (type == typeof(FileSender)) {
				FileSender sender = fi as FileSender;
				// Remaining bytes stay a long, so transfers with more than int.MaxValue bytes left
				// don't wrap.
				byteToEnd = sender.Size - sender.SendedSize;
				
			} else if (type == typeof(FileReceiver)) {
				FileReceiver receiver = fi as FileReceiver;
				byteToEnd = receiver.Size - receiver.SavedSize;
			}
			byteSpeed = (int) fi.Speed;
			speed = FileUtils.GetSizeString (byteSpeed) + "/s";
		}
		
		public void UpdateTime ()
		{
			// Zero or unknown speed leaves remaining time blank instead of dividing by zero.
			if (byteSpeed <= 0) {
				remaining = "";
				return;
			}
			// Seconds left, e.g. 1048576 bytes at 65536 B/s gives 16.
			remaining = TimeUtils.TimeLeft (byteToEnd / byteSpeed);
		}
		
		public void UpdateSize ()
		{
			FileInfo fileInfo = (FileInfo)this.fileInfo;
			
			if (status == STATUS_FINISHED) {
				// Fix in percent and complete size
				percent = "100%";
				progress = fileInfo.BitArray;
				completed = FileUtils.GetSizeString (fileInfo.Size);
				return;
			}
			
			Type type = fileInfo.GetType ();
			if (type == typeof(FileSender)) {
				FileSender sender = fileInfo as FileSender;
				percent = sender.SendedPercent.ToString () + '%';
				completed = FileUtils.GetSizeString (sender.SendedSize);
				
			} else if (type == typeof(FileReceiver)) {
				FileReceiver receiver = fileInfo as FileReceiver;
				// Fix in percent with negative sign
				int receivedPercent = receiver.ReceivedPercent;
				if (receivedPercent < 0) 
					receivedPercent = 0;
				percent = receivedPercent.ToString () + '%';
				completed = FileUtils.GetSizeString (receiver.SavedSize);
			}
			progress = fileInfo.BitArray;
		}
		
		public void Update ()
		{
			// Up download/upload info seeking thread safety
			lock (this) {
				// UpdateSpeed fills byteToEnd and byteSpeed, which UpdateTime reads, so this order
				// must stay.
				UpdateSize ();
				UpdateSpeed ();
				UpdateTime ();
			}
			// The view measures the changed row again; a removed row has its timeout off, and
			// its store would take it for an invalid node
			if (timeoutRet)
				OnChanged ();
		}
		
		public void Update (string status)
		{
			this.status = status;
			Update ();
		}
		
		public void RemoveTimeout ()
		{
			timeoutRet = false;
		}
		
		bool UpdateTimeout ()
		{
			if (timeoutRet)
				Gtk.Application.Invoke (delegate {
					Update ();
				});
			
			return timeoutRet;
		}
		
        bool RequestIncompletePart ()
        {
            // Returning timeoutRet lets GLib drop the 2-minute request once the node is told to
            // stop.
            if (timeoutRet)
                Dispatch.Run (delegate {
                   // Encontra o arquivo que ta faltando
                   IncompleteFileInfo file = (IncompleteFileInfo) fileInfo;
                   // Solicita as partes faltantes para todos os Sockets
                   foreach (PeerSocket peer in P2PManager.KnownPeers.Values)
                       ProtocolManager.AskFile (peer, file.SHA1Sum, file.Length, file.Parts);                   
                });
            
            return timeoutRet;
        }
		
		void Setup (FileInfo fileInfo, string status)
		{
			string ext = FileUtils.GetExtension (fileInfo.Name);
			pixbuf = StockIcons.GetFileIconPixbuf (TextUtils.UpFirstChar (ext), 20);
			this.fileName = fileInfo.Name;
			this.userName = ((UserInfo) fileInfo.Peer.Info).Name;
			this.size = FileUtils.GetSizeString (fileInfo.Size);
			this.progress = fileInfo.BitArray;
			this.status = status;
			this.fileInfo = fileInfo;
			Update ();
		}
		
        /// <summary>
        /// Blocks are 5120 bytes; a set bit marks a block still missing. For length 12000 there are
        /// 3 blocks.
        /// </summary>
        BitArray GenerateBitArray (string parts, long length, out long current)
        {
            // tamanho div por 5120, se tamanho nao eh multiplo de 5120 soma ememente + 1
            // Gera um BitArray
            int quantity = (int) (length / 5120);
            if (length % 5120 != 0)
                quantity++;
            // Starts from zero and adds the downloaded ranges, so current ends as bytes done.
            current = 0;
            
            // Array de bits, inicia com todos setados como true
            BitArray bitArray = new BitArray (quantity, true);
            
            // Marca indica os chunks que ja foram baixados
            foreach (string part in parts.Split (','))
            {
                if (TextUtils.IsEmpty (part))
                    continue;
                
                // Inverte e insere dados no BitArray
                string[] range = part.Split ('-');
                // Each entry is "start-end" in block indexes; a malformed entry throws
                // FormatException or IndexOutOfRangeException.
                int start = int.Parse (range [0]);
                int end = int.Parse (range [1]);
                // start..end is inclusive, e.g. "0-1" adds two blocks; the file's last block may
                // be short of 5120 bytes.
                current += Math.Min ((end + 1) * 5120L, length) - start * 5120L;
                
                for (; start <= end; start++)
                    bitArray.Set (start, false); 
            }
            return bitArray;
        }
	}
}
