using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>Handler of FTP errors.</summary>
	public delegate void FTPErrorEventHandler(object sender, FTPErrorEventArgs e);

	/// <summary>An error and its exception.</summary>
	public class FTPErrorEventArgs : EventArgs
	{
		private Exception exception;

		/// <summary>Creates the arguments.</summary>
		public FTPErrorEventArgs(Exception exception)
		{
			this.exception = exception;
		}

		/// <summary>The exception.</summary>
		public Exception Exception
		{
			get { return exception; }
		}
	}

	/// <summary>Handler of server replies.</summary>
	public delegate void FTPMessageHandler(object sender, FTPMessageEventArgs e);

	/// <summary>A server reply.</summary>
	public class FTPMessageEventArgs : EventArgs
	{
		private string message;

		/// <summary>Creates the arguments.</summary>
		public FTPMessageEventArgs(string message)
		{
			this.message = message;
		}

		/// <summary>The reply text.</summary>
		public string Message
		{
			get { return message; }
		}
	}

	/// <summary>Handler of transfer progress.</summary>
	public delegate void BytesTransferredHandler(object sender, BytesTransferredEventArgs e);

	/// <summary>Bytes transferred so far for a remote file.</summary>
	public class BytesTransferredEventArgs : EventArgs
	{
		private string remoteFile;

		private long byteCount;

		/// <summary>Creates the arguments.</summary>
		public BytesTransferredEventArgs(string remoteFile, long byteCount)
		{
			this.remoteFile = remoteFile;
			this.byteCount = byteCount;
		}

		/// <summary>The remote file.</summary>
		public string RemoteFile
		{
			get { return remoteFile; }
		}

		/// <summary>Bytes transferred so far.</summary>
		public long ByteCount
		{
			get { return byteCount; }
		}
	}

	/// <summary>Handler of the login events.</summary>
	public delegate void FTPLogInEventHandler(object sender, FTPLogInEventArgs e);

	/// <summary>A login, before or after it happens.</summary>
	public class FTPLogInEventArgs : EventArgs
	{
		private string userName;

		private bool hasLoggedIn;

		/// <summary>Creates the arguments; the password is not kept.</summary>
		public FTPLogInEventArgs(string userName, string password, bool hasLoggedIn)
		{
			this.userName = userName;
			this.hasLoggedIn = hasLoggedIn;
		}

		/// <summary>The user name.</summary>
		public string UserName
		{
			get { return userName; }
		}

		/// <summary>True once logged in.</summary>
		public bool HasLoggedIn
		{
			get { return hasLoggedIn; }
		}
	}

	/// <summary>Handler of the directory events.</summary>
	public delegate void FTPDirectoryEventHandler(object sender, FTPDirectoryEventArgs e);

	/// <summary>A directory operation; a handler of the event before it may cancel it.</summary>
	public class FTPDirectoryEventArgs : EventArgs
	{
		private string directory;

		private bool cancelled;

		private Exception exception;

		/// <summary>Set by a handler to cancel the operation.</summary>
		public bool Cancel;

		/// <summary>Creates the arguments.</summary>
		public FTPDirectoryEventArgs(string directory, bool cancelled, Exception exception)
		{
			this.directory = directory;
			this.cancelled = cancelled;
			this.exception = exception;
		}

		/// <summary>The directory.</summary>
		public string Directory
		{
			get { return directory; }
		}

		/// <summary>True if the operation was cancelled.</summary>
		public bool Cancelled
		{
			get { return cancelled; }
		}

		/// <summary>The exception the operation failed with, or null.</summary>
		public Exception Exception
		{
			get { return exception; }
		}
	}

	/// <summary>Handler of the property load and save events.</summary>
	public delegate void FTPLoadSaveEventHandler(object sender, FTPLoadSaveEventArgs e);

	/// <summary>Properties loaded or saved.</summary>
	public class FTPLoadSaveEventArgs : EventArgs
	{
	}
}

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>Handler of the synchronization events.</summary>
	public delegate void FTPSyncEventHandler(object sender, FTPSyncEventArgs e);

	/// <summary>A synchronization starting, or ended with its results, cancellation or exception.</summary>
	public class FTPSyncEventArgs : EventArgs
	{
		/// <summary>Set by a Synchronizing handler to cancel.</summary>
		public bool Cancel;

		/// <summary>The local directory.</summary>
		public readonly string LocalDirectory;

		/// <summary>The server directory.</summary>
		public readonly string ServerDirectory;

		/// <summary>True before the synchronization, false after it.</summary>
		public readonly bool IsStarting;

		/// <summary>True if it was cancelled.</summary>
		public readonly bool Cancelled;

		/// <summary>The exception it failed with, or null.</summary>
		public readonly Exception Exception;

		/// <summary>The results, when it completed.</summary>
		public readonly FTPSyncResults Results;

		/// <summary>Creates the arguments.</summary>
		public FTPSyncEventArgs(string localDirectory, string serverDirectory, bool isStarting, bool cancelled,
			Exception exception, FTPSyncResults results)
		{
			LocalDirectory = localDirectory;
			ServerDirectory = serverDirectory;
			IsStarting = isStarting;
			Cancelled = cancelled;
			Exception = exception;
			Results = results;
		}
	}

	/// <summary>Handler of the SynchronizingFile event.</summary>
	public delegate void FTPSyncFileEventHandler(object sender, FTPSyncFileEventArgs e);

	/// <summary>A file about to be synchronized; a handler may change the Action.</summary>
	public class FTPSyncFileEventArgs : EventArgs
	{
		/// <summary>The path relative to the synchronized directories.</summary>
		public readonly string Path;

		/// <summary>The local file, or null if absent.</summary>
		public readonly FTPFile LocalFile;

		/// <summary>The server file, or null if absent.</summary>
		public readonly FTPFile ServerFile;

		/// <summary>The direction.</summary>
		public readonly FTPSyncDirection Direction;

		/// <summary>The action that will be carried out.</summary>
		public FTPSyncAction Action;

		/// <summary>Creates the arguments with the proposed action.</summary>
		public FTPSyncFileEventArgs(string path, FTPFile localFile, FTPFile serverFile, FTPSyncDirection direction,
			FTPSyncAction action)
		{
			Path = path;
			LocalFile = localFile;
			ServerFile = serverFile;
			Direction = direction;
			Action = action;
		}
	}
}
