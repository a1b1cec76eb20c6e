using System;

namespace HybridShare.Plugins.AccountManager
{
	public class AccountInfo : IComparable
	{
		/////////////////////
		// Public fields
		public bool IsDefault;
		public bool HasAuth;
		public string Name;
		public string Password;
		
		//
		// IComparable
		//
		public int CompareTo(object obj)
		{
			// Assumes obj is a non-null AccountInfo.
			AccountInfo info = obj as AccountInfo;
			if (info.HasAuth != HasAuth)
				return -1;
			
			if (info.Password != Password)
				return 1;
			
			// if HasAuth and Password are the same
			// compare them using the Name
			return Name.CompareTo(info.Name);
		}
		
		//
		// Overridden Object methods
		//
		public override bool Equals(object obj)
		{
			AccountInfo info = obj as AccountInfo;
			if (info.HasAuth != HasAuth)
				return false;
			
			if (info.Password != Password)
				return false;
			
			// if HasAuth and Password are the same
			// compare them using the Name
			return info.Name == Name;
		}
		
		public override int GetHashCode()
		{
			// Equal accounts share Name and Password, so their hashes match; both must be
			// non-null. Example: lengths 3 and 6 give 3 ^ 6 = 5.
			return Name.Length ^ Password.Length;
		}
	}
}
