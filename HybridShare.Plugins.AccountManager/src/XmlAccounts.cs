/*
 * Stores the account list as XML in Accounts.xml under the configuration directory. Write replaces
 * the file with the given array, and each query re-reads and parses the whole file through
 * ReadList. Read and write exceptions are logged with Debug.Log and swallowed. ReadList returns
 * null on failure or when the file has no account elements, and every caller here treats null as
 * no accounts. Each account element carries name, password, auth and default attributes, with
 * booleans written by ToString and parsed back with bool.Parse.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Collections;
using HybridShare.Utils;
using Niry.Utils;

namespace HybridShare.Plugins.AccountManager
{
	public static class XmlAccounts
	{
		/// <summary>
		/// XmlFile recombines this with the configuration directory on every access, so a change
		/// here takes effect on the next read or write.
		/// </summary>
		public static string ConfigFile = "Accounts.xml";
		
		public static string XmlFile
		{
			get { return Path.Combine(Paths.ConfigDirectory, ConfigFile); }
		}
		
		public static void Write(AccountInfo[] accounts)
		{
			try {
				XmlTextWriter xmlWriter = new XmlTextWriter(XmlFile, Encoding.UTF8);
				xmlWriter.Formatting = Formatting.Indented;
				
				WriteAccounts(xmlWriter, accounts);
				
				xmlWriter.Close();
			} catch (Exception e) { Debug.Log("WriteXmlAccount(): {0}", e.Message); }
		}
		
		public static void Append(AccountInfo account)
		{
			ArrayList accounts = ReadList();
			if (accounts != null)
			{
				// Contains uses AccountInfo.Equals, which compares HasAuth, Password and Name but
				// not IsDefault, so a repeated login is not added twice.
				if (!accounts.Contains(account))
					accounts.Add(account);
			}
			else
			{
				accounts = new ArrayList();
				accounts.Add(account);
			}
			
			Write((AccountInfo[]) accounts.ToArray(typeof(AccountInfo)));
		}
		
		public static AccountInfo[] Read()
		{
			ArrayList accounts = ReadList();
			if (accounts == null)
				return null;
			return (AccountInfo[]) accounts.ToArray(typeof(AccountInfo));
		}
		
		public static ArrayList ReadList()
		{
			try {
				XmlTextReader xmlReader = new XmlTextReader(XmlFile);
				// A null resolver stops the reader from fetching external resources such as DTDs
				// named in the file.
				xmlReader.XmlResolver = null;
				ArrayList accounts = ReadAccounts(xmlReader);
				xmlReader.Close();
				
				return accounts;
			} catch (Exception e) { Debug.Log("ReadXmlAccount(): {0}", e.Message); }

			return null;
		}
		
		public static string[] GetUsernames()
		{
			ArrayList accounts = ReadList();
			if (accounts == null)
				return null;
			
			// Names come out in file order.
			string[] users = new string[accounts.Count];
			int i = 0;
			foreach (AccountInfo info in accounts)
				users[i++] = info.Name;
			
			return users;
		}

		public static string GetPassword(string username)
		{
			ArrayList accounts = ReadList();
			if (accounts == null)
				return null;
			
			foreach (AccountInfo info in accounts)
			{
				// The first account with this name wins; the result is null when none matches.
				if (info.Name == username)
					return info.Password;
			}
			
			return null;
		}
		
		public static AccountInfo GetDefault()
		{
			ArrayList accounts = ReadList();
			if (accounts == null)
				return null;
			
			foreach (AccountInfo info in accounts)
			{
				// Returns the first account flagged default, in file order.
				if (info.IsDefault)
					return info;
			}
			
			return null;
		}

		private static void WriteAccounts(XmlTextWriter xmlWriter, AccountInfo[] accounts)
		{
			xmlWriter.WriteStartElement("accounts");
					
			foreach (AccountInfo info in accounts)
			{
				xmlWriter.WriteStartElement("account");
						
				xmlWriter.WriteStartAttribute("name");
				xmlWriter.WriteString(info.Name);
				xmlWriter.WriteEndAttribute();
						
				xmlWriter.WriteStartAttribute("password");
				xmlWriter.WriteString(info.Password);
				xmlWriter.WriteEndAttribute();
						
				xmlWriter.WriteStartAttribute("auth");
				// ToString writes "True" or "False", which bool.Parse accepts when the file is
				// read back.
				xmlWriter.WriteString(info.HasAuth.ToString());
				xmlWriter.WriteEndAttribute();
				
				xmlWriter.WriteStartAttribute("default");
				xmlWriter.WriteString(info.IsDefault.ToString());
				xmlWriter.WriteEndAttribute();
				
				xmlWriter.WriteEndElement();
			}
					
			xmlWriter.WriteEndElement();
		}
		
		private static ArrayList ReadAccounts(XmlTextReader xmlReader)
		{
			ArrayList accounts = new ArrayList();
			
			while (xmlReader.Read())
			{
				// Matches every element named account with at least one attribute, at any depth;
				// attributes it lacks leave the fields null or false.
				if (xmlReader.NodeType == XmlNodeType.Element &&
					xmlReader.HasAttributes &&
					xmlReader.Name == "account")
				{
					AccountInfo info = new AccountInfo();
						
					for (int i = 0; i < xmlReader.AttributeCount; ++i)
					{
						xmlReader.MoveToAttribute(i);
								
						if (xmlReader.Name == "name")
							info.Name = xmlReader.Value;
						else if (xmlReader.Name == "password")
							info.Password = xmlReader.Value;
						else if (xmlReader.Name == "auth")
							info.HasAuth = bool.Parse(xmlReader.Value);
						else if (xmlReader.Name == "default")
							info.IsDefault = bool.Parse(xmlReader.Value);
					}
					
					accounts.Add(info);
				}
			}
			
			// An empty list becomes null so callers have one "no accounts" case; for example, a
			// file holding only an empty accounts element yields null.
			return (accounts.Count > 0) ? accounts : null;
		}
	}
}
