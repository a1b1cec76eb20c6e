/*
 * Stacks two transfer viewers in a vertical split, with downloads in the top pane and uploads in
 * the bottom one. Each viewer sits in its own scrolled window that shows scrollbars only when
 * needed.
 */
using Gtk;

namespace HybridShare.Plugins.PartialDownloads
{	
	public class TransfersPaned : VPaned
	{
		ScrolledWindow scrolledDownloads;
		ScrolledWindow scrolledUploads;		
		TransfersViewer downloadsViewer;
		TransfersViewer uploadsViewer;
		
		public TransfersPaned ()
		{	
			// Downloads
			downloadsViewer = new TransfersViewer ();
			scrolledDownloads = new ScrolledWindow (null, null);
			scrolledDownloads.ShadowType = ShadowType.None;
			scrolledDownloads.HscrollbarPolicy = PolicyType.Automatic;
			scrolledDownloads.VscrollbarPolicy = PolicyType.Automatic;
			scrolledDownloads.Add (downloadsViewer);
			this.Add1 (scrolledDownloads);
			
			// Uploads
			uploadsViewer = new TransfersViewer ();
			scrolledUploads = new ScrolledWindow (null, null);			
			scrolledUploads.ShadowType = ShadowType.None;
			scrolledUploads.HscrollbarPolicy = PolicyType.Automatic;
			scrolledUploads.VscrollbarPolicy = PolicyType.Automatic;
			scrolledUploads.Add (uploadsViewer);
			this.Add2 (scrolledUploads);
			
			// Places the divider 128 pixels from the top, which sets the starting height of the
			// download pane.
			Position = 128;
		}
		
		/// <summary>
		/// TransfersManager reaches both viewers through these properties once it is initialized
		/// with this pane.
		/// </summary>
		public TransfersViewer Downloads {
			get { return downloadsViewer; }
		}
		
		public TransfersViewer Uploads {
			get { return uploadsViewer; }
		}
	}
}
