using System;
using System.Collections;
using System.Text;
using HybridShare.Protocol;

namespace HybridShare.Plugins.PartialDownloads
{
	/// <summary>
	/// A download that stopped before its end: where it is saved, its length and checksum, and the
	/// "start-end" ranges of 5120-byte blocks already on disk, e.g. "0-3,7-7".
	/// </summary>
	public class IncompleteFileInfo
	{
		public string SaveName;
		public long Length;
		public string Parts;
		public string SHA1Sum;
		
		public static IncompleteFileInfo GetFileInfo (FileReceiver receiver)
		{
			IncompleteFileInfo info = new IncompleteFileInfo ();
			info.SaveName = receiver.SavePath;
			info.Length = receiver.Size;
			info.SHA1Sum = receiver.SHA1;
			
			// A clear bit is a block on disk; each run of them makes one range
			BitArray bits = receiver.BitArray;
			StringBuilder parts = new StringBuilder ();
			for (int start = 0; start < bits.Length; start++) {
				if (bits [start])
					continue;
				int end = start;
				while (end + 1 < bits.Length && !bits [end + 1])
					end++;
				if (parts.Length > 0)
					parts.Append (',');
				parts.Append (start).Append ('-').Append (end);
				start = end;
			}
			info.Parts = parts.ToString ();
			return info;
		}
		
		/// <summary>
		/// Bytes on disk: the blocks of every range, the last block of the file may be short.
		/// </summary>
		public long GetCurrentSize ()
		{
			long size = 0;
			foreach (string part in Parts.Split (new char [] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
				string[] range = part.Split ('-');
				size += Math.Min ((long.Parse (range [1]) + 1) * 5120, Length) - long.Parse (range [0]) * 5120;
			}
			return size;
		}
		
		/// <summary>
		/// The same file: same checksum and length, wherever it is saved.
		/// </summary>
		public override bool Equals (object obj)
		{
			IncompleteFileInfo info = obj as IncompleteFileInfo;
			return info != null && info.SHA1Sum == SHA1Sum && info.Length == Length;
		}
		
		public override int GetHashCode ()
		{
			return Length.GetHashCode ();
		}
	}
}
