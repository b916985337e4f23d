using System.Collections.Generic;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>Which side is brought into step with the other.</summary>
	public enum FTPSyncDirection { LocalToServer, ServerToLocal }

	/// <summary>What synchronization does with a file.</summary>
	public enum FTPSyncAction { None, Transfer, Delete }

	/// <summary>
	/// Rules of a synchronization.
	/// </summary>
	public class FTPSyncRules
	{
		/// <summary>The side that is the source; the other becomes like it.</summary>
		public FTPSyncDirection Direction = FTPSyncDirection.LocalToServer;

		/// <summary>True to follow subdirectories.</summary>
		public bool IncludeSubdirectories = true;

		/// <summary>True to delete destination files that the source lacks.</summary>
		public bool DeleteIfSourceAbsent = false;
	}

	/// <summary>
	/// What a synchronization did, as paths relative to the synchronized directories.
	/// </summary>
	public class FTPSyncResults
	{
		/// <summary>The files transferred.</summary>
		public readonly List<string> FilesTransferred = new List<string>();

		/// <summary>The files and directories deleted.</summary>
		public readonly List<string> FilesDeleted = new List<string>();
	}
}
