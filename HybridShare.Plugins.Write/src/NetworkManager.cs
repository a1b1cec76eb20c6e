/*
 * Runs the network side of remote write access between peers. An asking peer sends a write-login
 * with a hashed password. The receiver checks group permission and password in DoLoginCommand,
 * adds the sender to writeToMeAccess and answers with write-status; a positive answer puts the
 * receiver into the asker's writeAccess. OnAcceptFile then takes incoming files only from peers in
 * writeToMeAccess, and a logout clears the peer on both sides. Initialize must run after
 * XmlSettings is loaded, because the handlers read its password, path and allow-all flag.
 */
using System;
using System.Collections;

using Niry.Network;
using Niry.Utils;
using Niry.GUI.Gtk2;

using HybridShare.GUI;
using HybridShare.GUI.Base;
using HybridShare.GUI.Glue;
using HybridShare.Protocol;
using HybridShare.PluginLib;
using Gtk;

namespace HybridShare.Plugins.Write
{
    public static class NetworkManager
    {
        /// <summary>
        /// Peers that logged in here and may send files to this node; filled by DoLoginCommand and
        /// emptied by incoming write-logout.
        /// </summary>
        private static ArrayList writeToMeAccess;
        public static ArrayList WriteToMeAccess { get { return writeToMeAccess; } }
        
        /// <summary>
        /// Peers this node may write to, added on a positive write-status and removed by
        /// SendLogout; the right-click menu reads it to check the Write item.
        /// </summary>
        private static ArrayList writeAccess;
        public static ArrayList WriteAccess { get { return writeAccess; } }
        
        public static void Initialize()
        {
            writeToMeAccess = ArrayList.Synchronized(new ArrayList());
            writeAccess = ArrayList.Synchronized(new ArrayList());
            
            ProtocolManager.AcceptFile += OnAcceptFile;
            
            CmdManager.AddProtocolEvent += OnAddProtocolCmds;
            CmdManager.DelProtocolEvent += OnDelProtocolCmds; 
        }
        
        /// <summary>
        /// Compares against the stored MD5 hash, or, when the peer's info reports secure
        /// authentication, against SHA1 of that hash followed by this node's own name.
        /// </summary>
        public static bool CheckLogin(PeerSocket peer, string password)
        {
            UserInfo userInfo = peer.Info as UserInfo;
            if (userInfo.SecureAuthentication)
            {
                string srcPassword = CryptoUtils.SHA1String(XmlSettings.Password + MyInfo.GetInstance().Name);
                return srcPassword == password;
            }
            return XmlSettings.Password == password;
        }
        
        public static void SendLoginResponse(PeerSocket peer, bool response)
        {
            XmlRequest xml = new XmlRequest();
            xml.FirstTag = "write-status";
            xml.Attributes.Add("on", response);
            peer.Send(xml.GenerateXml());
        }
        
        /// <summary>
        /// The typed text itself is not sent: its MD5 is sent, or with secure authentication on,
        /// SHA1 of the MD5 plus the target's name. Typing pw to a peer named B sends SHA1(MD5(pw) +
        /// B), which B rebuilds in CheckLogin from its stored MD5 and its own name.
        /// </summary>
        public static void SendLogin(PeerSocket peer, string password)
        {
            UserInfo myInfo = MyInfo.GetInstance();
            
            string md5password = CryptoUtils.MD5String(password);
            
            if (myInfo.SecureAuthentication)
            {
                UserInfo userInfo = peer.Info as UserInfo;
                password = CryptoUtils.SHA1String(md5password + userInfo.Name);
            }
            else
                password = md5password;
            
            XmlRequest xml = new XmlRequest();
            xml.FirstTag = "write-login";
            xml.Attributes.Add("password", password);
            peer.Send(xml.GenerateXml());
        }
        
        public static void SendLogout(PeerSocket peer)
        {
            XmlRequest xml = new XmlRequest();
            xml.FirstTag = "write-logout";
            peer.Send(xml.GenerateXml());
            writeAccess.Remove(peer);
        }
        #region CmdManager
        private static void OnAddProtocolCmds(P2PManager p2pManager)
        {
            // The unknown-command handler stays hooked only while protocol commands are
            // registered, and is unhooked again in OnDelProtocolCmds.
            CmdManager.UnknownEvent += OnUnknownEvent;
        }
        
        private static void OnDelProtocolCmds(P2PManager p2pManager)
        {
            CmdManager.UnknownEvent -= OnUnknownEvent;
        }
        
        private static string OnAcceptFile(PeerSocket peer, XmlRequest xml)
        {
            if (writeToMeAccess.Contains(peer))
            {
                string filename = (string) xml.Attributes["name"];
                // Only the file name part of the sent name is kept, so directory parts in it don't
                // choose the folder; GenerateUniquePath then picks a free name inside the writable
                // path.
                filename = System.IO.Path.GetFileName(filename);
                
                return FileUtils.GenerateUniquePath(XmlSettings.WritablePath, filename);
            }
            return null;
        }
        
        private static void OnUnknownEvent(PeerSocket peer, XmlRequest xml)
        {
            /* filter out ! */
            if (!xml.FirstTag.StartsWith("write-"))
                return;
            
            // Login and logout go through Dispatch.Run, write-status is handled inline, and only
            // the refusal dialog is moved to the GTK thread.
            if (xml.FirstTag == "write-login") {
                Dispatch.Run(delegate {
                    DoLoginCommand(peer, xml);
                    });
            }
            else if (xml.FirstTag == "write-logout") {
                Dispatch.Run(delegate {
                    writeToMeAccess.Remove(peer);
                });
            }
            else if (xml.FirstTag == "write-status") {
                bool loginStatus = bool.Parse((string) xml.Attributes["on"]);
                if (loginStatus)
                    writeAccess.Add(peer);
                else
                    Gtk.Application.Invoke(delegate {
                        RefusedWriteAccess(peer);
                    });
            }
        }
        
        private static void RefusedWriteAccess(PeerSocket peer)
        {
            UserInfo userInfo = peer.Info as UserInfo;
            string title = "Wrong " + userInfo.Name + "'s Password";
            string message = "Wrong Password for Access To " + userInfo.Name +
                " or you haven't write permession on it.";
            Dialogs.MessageError(title, message);
        }
        
        /// <summary>
        /// Unless all users are allowed, the peer's group must carry the write feature, or a
        /// refusal is sent before the password is checked. A correct password adds the peer to
        /// writeToMeAccess before the positive answer goes out.
        /// </summary>
        private static void DoLoginCommand(PeerSocket peer, XmlRequest xml)
        {
            NetworkViewer viewer = PluginManager.IHybridShare.MainWindow.NetworkViewer;
            UserInfo userInfo = peer.Info as UserInfo;
            
            if (!XmlSettings.AllowAllUsers) {
                string group = viewer.GetUserGroup(userInfo);
                if (!viewer.HasGroupFeature(group, "write")) {
                    SendLoginResponse(peer, false);
                    return;
                }
            }
            
            string pass = (string) xml.Attributes["password"];
            bool response = CheckLogin(peer, pass);
            if (response) writeToMeAccess.Add(peer);
            SendLoginResponse(peer, response);
        }
        #endregion
    }
}
