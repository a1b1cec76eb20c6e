/*
 * Preferences page for write access; each control saves XmlSettings as soon as it changes.
 */
using System;
using Glade;

using Niry.GUI.Gtk2;
using Niry.Utils;

using HybridShare.GUI.Base;
using HybridShare.Protocol;

namespace HybridShare.Plugins.Write
{	
	public class SettingsPage: GladePage
	{
		[Widget] private Gtk.CheckButton checkAllowAll;
		[Widget] private Gtk.Button buttonPassword;
		[Widget] private Gtk.Entry entryPassword;
		[Widget] private Gtk.VBox vboxPath;
		private TextCombo comboPath;
		
		public SettingsPage(): base
			("page", new XML(null, "SettingsPage.glade", "page", null))
		{
			this.comboPath = new TextCombo();
			this.comboPath.AppendText(MyInfo.SharedPaths);
			this.comboPath.Active = 0;
			
			// A saved writable path is selected in the combo. Without one, the first shared path
			// becomes the writable path, matching XmlSettings.Initialize.
			if (XmlSettings.WritablePath != null)
				this.comboPath.SetActive(XmlSettings.WritablePath);
			else
                XmlSettings.WritablePath = MyInfo.SharedPaths[0];
			// Handlers are attached only after the initial selection, so filling the controls
			// doesn't save the settings file.
			this.comboPath.Changed += OnWritePathChanged;
			this.vboxPath.PackStart(this.comboPath, false, false, 2);
			
			this.checkAllowAll.Active = XmlSettings.AllowAllUsers;
			this.checkAllowAll.Toggled += OnCheckAllToggled;
			
			this.buttonPassword.Clicked += OnApplyPassword;
		}
		
		private void OnWritePathChanged(object sender, EventArgs args)
		{
			TextCombo combo = sender as TextCombo;
			XmlSettings.WritablePath = combo.GetActiveText();
			XmlSettings.Save();
		}
		
		private void OnCheckAllToggled(object sender, EventArgs args)
		{
			Gtk.CheckButton button = sender as Gtk.CheckButton;
			XmlSettings.AllowAllUsers = button.Active;
			XmlSettings.Save();
		}
		
		private void OnApplyPassword(object sender, EventArgs args)
		{
			// Only the MD5 of the entry is stored, and CheckLogin compares incoming logins against
			// this hash.
			XmlSettings.Password = CryptoUtils.MD5String(this.entryPassword.Text);
			XmlSettings.Save();
		}
	}
}
