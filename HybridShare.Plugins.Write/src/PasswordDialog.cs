/*
 * Prompt built from PasswordDialog.glade that asks for one peer's write password and shows that
 * peer's name and the Disk icon. Password returns the typed text unhashed, and the caller hashes
 * it.
 */
using Glade;
using HybridShare.GUI;
using HybridShare.GUI.Base;
using HybridShare.Protocol;

namespace HybridShare.Plugins.Write
{
	public class PasswordDialog: GladeDialog
	{
		[Widget] private Gtk.Entry entryPassword;
		[Widget] private Gtk.Label labelTitle;
		[Widget] private Gtk.Image image;
		
		public PasswordDialog(UserInfo userInfo): base
			("dialog", new XML(null, "PasswordDialog.glade", "dialog", null))
		{
			this.image.Pixbuf = StockIcons.GetPixbuf("Disk", 48);
			this.labelTitle.Markup = "<span size='x-large'><b>" +
				GLib.Markup.EscapeText(userInfo.GetName()) + "'s Write Password</b></span>";
		}
		
		public string Password {
			get { return this.entryPassword.Text; }
		}
		
	} /* class */
} /* namespace */
