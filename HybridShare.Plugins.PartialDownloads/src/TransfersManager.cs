// Transfers manager which keep track of all transfers
// and and how they progress periodically or when an event occurs

using System;
using Gtk;
using HybridShare.Protocol;
using Niry;
using Niry.GUI.Gtk2;
using Niry.Utils;

namespace HybridShare.Plugins.PartialDownloads
{
	/// <summary>
	/// Static hub that routes download and upload manager events into the two viewers. Initialize
	/// must run first: the Downloads and Uploads properties read from the stored pane, and each
	/// handler reaches the viewers through them.
	/// </summary>
	public static class TransfersManager
	{
		/// <summary>
		/// Set by Initialize and cleared by Uninitialize; every viewer lookup goes through this
		/// field.
		/// </summary>
		static TransfersPaned transfers;
		
		public static TransfersViewer Downloads {
			get { return transfers.Downloads; }
		}
		
		public static TransfersViewer Uploads {
			get { return transfers.Uploads; }
		}
		
		/// <summary>
		/// The viewer is stored before anything else, because the menu setup and
		/// IncompleteManager.Load both reach it through Downloads.
		/// </summary>
		public static void Initialize (TransfersPaned transfersPaned)
		{
			transfers = transfersPaned;
			
			// Setup downloads events
			Downloads.AddMenuPause ();
			Downloads.AddMenuResume ();
			Downloads.AddMenuClearCompleted ();
			// The viewer menu events pass the selected row as obj, and each handler casts it to
			// TransferNode.
			Downloads.RemoveMenu += OnDownloadRemove;
			Downloads.ResumeMenu += OnDownloadResume;
			Downloads.PauseMenu += OnDownloadPause;
			DownloadManager.ReceivedPart += OnDownloadReceivedPart;
			DownloadManager.Finished += OnDownloadFinished;
			DownloadManager.Aborted += OnDownloadAborted;
			DownloadManager.Started += OnDownloadStarted;
			// Runs after the download handlers are attached and gets the same downloads viewer.
			IncompleteManager.Load (Downloads);
			
			// Setup uploads events
			Uploads.RemoveMenu += OnUploadRemove;
			UploadManager.SendedPart += OnUploadSendedPart;
			UploadManager.Finished += OnUploadFinished;
			UploadManager.Aborted += OnUploadAborted;
			UploadManager.Started += OnUploadStarted;
		}
		
		/// <summary>
		/// Detaches the download and upload manager events that Initialize attached.
		/// </summary>
		public static void Uninitialize ()
		{
			transfers = null;
			DownloadManager.ReceivedPart -= OnDownloadReceivedPart;
			DownloadManager.Finished -= OnDownloadFinished;
			DownloadManager.Aborted -= OnDownloadAborted;
			DownloadManager.Started -= OnDownloadStarted;
			UploadManager.SendedPart -= OnUploadSendedPart;
			UploadManager.Finished -= OnUploadFinished;
			UploadManager.Aborted -= OnUploadAborted;
			UploadManager.Started -= OnUploadStarted;
		}
		
		/// <summary>
		/// Runs on Dispatch.Run, off the GUI loop, and posts each widget change back through
		/// Dispatch.GUIRun. An active FileReceiver is aborted before its row goes. An
		/// IncompleteFileInfo is deleted from IncompleteManager before its row goes. Any other row
		/// type only gets a redraw.
		/// </summary>
		static void OnDownloadRemove (object sender, object obj)
		{
			Dispatch.Run (delegate {
				try {
					TransferNode node = (TransferNode) obj;
					Type type = node.FileInfo.GetType ();
					if (type == typeof(FileReceiver)) {
						FileReceiver receiver = node.FileInfo as FileReceiver;
						// Abort comes first, so the Aborted event finds the node still there and
						// the row is removed after it.
						receiver.Abort ();
						Dispatch.GUIRun (delegate {
							Downloads.Remove (receiver);
						});
					} else if (type == typeof(IncompleteFileInfo)) {
						IncompleteFileInfo info = node.FileInfo as IncompleteFileInfo;
						IncompleteManager.Delete (info);
						Dispatch.GUIRun (delegate {
							Downloads.Remove (info);
						});
					}
					// Posted after the removal, so the redraw comes after the row is gone.
					Dispatch.GUIRun (delegate {
						Downloads.QueueDraw ();
					});
				} catch (Exception ex) {
					Debug.Log ("Download Remove: {0}", ex.Message);
				}
			});
		}
		
		/// <summary>
		/// Turns an active FileReceiver row into an IncompleteFileInfo row. The old row is removed,
		/// an incomplete record is built from the receiver and registered, and the new row is
		/// added. Rows of any other type only get a redraw.
		/// </summary>
		static void OnDownloadResume (object sender, object obj)
		{			
			Dispatch.Run (delegate {
				try {
					TransferNode node = (TransferNode) obj;
					Type type = node.FileInfo.GetType ();
					if (type == typeof(FileReceiver)) {
						FileReceiver receiver = node.FileInfo as FileReceiver;
						Dispatch.GUIRun (delegate {
							Downloads.Remove (receiver);
						});
						IncompleteFileInfo info = IncompleteFileInfo.GetFileInfo (receiver);
						IncompleteManager.Add (info);
						Dispatch.GUIRun (delegate {
							Downloads.Add (info);
						});
					}
					Dispatch.GUIRun (delegate {
						Downloads.QueueDraw ();
					});
				} catch (Exception ex) {
					Debug.Log ("Download Resume: {0}", ex.Message);
				}
			});
		}
		
		/// <summary>
		/// Pause only aborts a FileReceiver and changes no row itself. Rows of other types are
		/// ignored.
		/// </summary>
		static void OnDownloadPause (object sender, object obj)
		{
             Dispatch.Run (delegate {
                 try {
                     TransferNode node = (TransferNode) obj;
                     Type type = node.FileInfo.GetType ();
                     if (type == typeof(FileReceiver)) {
                         FileReceiver receiver = node.FileInfo as FileReceiver;
                         receiver.Abort ();
                     }
                 } catch (Exception ex) {
                     Debug.Log ("Download Pause: {0}", ex.Message);
                 }
             });
		}
		
		/// <summary>
		/// Manager events are marshalled onto the GTK main loop with Gtk.Application.Invoke before
		/// any viewer is touched. The same holds for every handler below.
		/// </summary>
		static void OnDownloadStarted (object sender)
		{
			Gtk.Application.Invoke (delegate {
				try {
					FileReceiver receiver = sender as FileReceiver;
					Downloads.Add (receiver);
					Downloads.QueueDraw ();
				} catch (Exception ex) {
					Debug.Log ("Download Added: {0}", ex.Message);
					Debug.Log (ex.StackTrace);
				}
			});
		}
		
		/// <summary>
		/// Looks up the row by its receiver. If none exists, it adds one already marked Aborted.
		/// Otherwise Update sets the status and recomputes size, speed and remaining time, which
		/// clears the speed for an aborted transfer.
		/// </summary>
		static void OnDownloadAborted (object sender)
		{
			Gtk.Application.Invoke (delegate {
				try {
					FileReceiver receiver = sender as FileReceiver;
					TransferNode node = Downloads.GetNode (receiver);
					if (null == node)
						Downloads.Add (receiver, TransferNode.STATUS_ABORTED);
					else
						node.Update (TransferNode.STATUS_ABORTED);
					Downloads.QueueDraw ();
				} catch (Exception ex) {
					Debug.Log ("Download Aborted: {0}", ex.Message);
				}
			});
		}
		
		/// <summary>
		/// A finished row shows 100% and the full size once Update runs with STATUS_FINISHED.
		/// </summary>
		static void OnDownloadFinished (object sender)
		{
			Gtk.Application.Invoke (delegate {
				try {
					FileReceiver receiver = sender as FileReceiver;
					TransferNode node = Downloads.GetNode (receiver);
					if (null == node)
						Downloads.Add (receiver, TransferNode.STATUS_FINISHED);
					else
						node.Update (TransferNode.STATUS_FINISHED);
					Downloads.QueueDraw ();
				} catch (Exception ex) {
					Debug.Log ("Download Finished: {0}", ex.Message);
				}
			});
		}

		/// <summary>
		/// Each received part either creates the row or refreshes it. So a download whose Started
		/// event was missed still appears here.
		/// </summary>
		static void OnDownloadReceivedPart (object sender)
		{
			Gtk.Application.Invoke (delegate {
				try {
					FileReceiver receiver = sender as FileReceiver;
					TransferNode node = Downloads.GetNode (receiver);
					if (null == node)
						Downloads.Add (receiver, TransferNode.STATUS_DOWNLOADING);
					else
						node.Update (TransferNode.STATUS_DOWNLOADING);
					Downloads.QueueDraw ();
				} catch (Exception ex) {
					Debug.Log ("Download Received: {0}", ex.Message);
				}
			});
		}
		
		/// <summary>
		/// Runs on the GUI loop. If the row holds anything other than a FileSender, the as cast
		/// gives null and the exception is logged by the catch.
		/// </summary>
		static void OnUploadRemove (object sender, object obj)
		{
			Gtk.Application.Invoke (delegate {
				try {
					TransferNode node = (TransferNode) obj;
					FileSender fileSender = node.FileInfo as FileSender;
					// Abort comes first, and the row is removed after the events already queued,
					// so no part event adds it again.
					fileSender.Abort ();
					Gtk.Application.Invoke (delegate {
						Uploads.Remove (fileSender);
						Uploads.QueueDraw ();
					});
				} catch (Exception ex) {
					Debug.Log ("Upload Remove: {0}", ex.Message);
				}
			});
		}
		
		static void OnUploadStarted (object sender)
		{
			Gtk.Application.Invoke (delegate {
				try {
					FileSender fs = sender as FileSender;
					Uploads.Add (fs);
					Uploads.QueueDraw ();
				} catch (Exception ex) {
					Debug.Log ("Upload Added: {0}", ex.Message);
				}
			});
		}
		
		/// <summary>
		/// Unlike downloads, an aborted or finished upload with no row adds nothing; only an
		/// existing row is updated.
		/// </summary>
		static void OnUploadAborted (object sender)
		{
			Gtk.Application.Invoke (delegate {
				try {
					FileSender fs = sender as FileSender;
					TransferNode node = Uploads.GetNode (fs);
					if (null != node)
						node.Update (TransferNode.STATUS_ABORTED);
					Uploads.QueueDraw ();
				} catch (Exception ex) {
					Debug.Log ("Upload Aborted: {0}", ex.Message);
				}
			});
		}
		
		static void OnUploadFinished (object sender)
		{
			Gtk.Application.Invoke (delegate {
				try {
					FileSender fs = sender as FileSender;
					TransferNode node = Uploads.GetNode (fs);
					if (null != node)
						node.Update (TransferNode.STATUS_FINISHED);
					Uploads.QueueDraw ();
				} catch (Exception ex) {
					Debug.Log ("Upload Finished: {0}", ex.Message);
				}
			});
		}
		
		/// <summary>
		/// Sent parts add a missing row marked Uploading, or refresh the existing one.
		/// </summary>
		static void OnUploadSendedPart (object sender)
		{
			Gtk.Application.Invoke (delegate {
				try {
					FileSender fs = sender as FileSender;
					TransferNode node = Uploads.GetNode (fs);
					if (null == node)
						Uploads.Add (fs, TransferNode.STATUS_UPLOADING);
					else
						node.Update (TransferNode.STATUS_UPLOADING);
					Uploads.QueueDraw ();
				} catch (Exception ex) {
					Debug.Log ("Upload Sended Part: {0}", ex.Message);
				}
			});
		}
	}
}
