using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// A connection component: set the server and login as properties, then Connect,
	/// transfer and Close. Every public method is thread-safe.
	/// </summary>
	public abstract class FTPConnection : Component
	{
		private Logger log = Logger.GetLogger("FTPConnection");

		/// <summary>The FTP client.</summary>
		protected internal FTPClient ftpClient;

		/// <summary>Held by every operation on the client.</summary>
		protected internal object clientLock = new object();

		/// <summary>True while a transfer runs.</summary>
		protected internal bool isTransferringData;

		/// <summary>Base of relative local paths; null for the working directory.</summary>
		protected internal string localDir;

		/// <summary>False to raise no events.</summary>
		protected internal bool areEventsEnabled = true;

		private IFileTransferClient activeClient;

		private string userName;

		private string password;

		private bool autoLogin = true;

		private string serverDir;

		/// <summary>Raised once on each change of a property.</summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>Raised for each reply from the server.</summary>
		public event FTPMessageHandler ReplyReceived;

		/// <summary>Raised as a transfer goes on.</summary>
		public event BytesTransferredHandler BytesTransferred;

		/// <summary>Raised before logging in.</summary>
		public event FTPLogInEventHandler LoggingIn;

		/// <summary>Raised after logging in.</summary>
		public event FTPLogInEventHandler LoggedIn;

		/// <summary>Raised before a directory tree is deleted; a handler may cancel.</summary>
		public event FTPDirectoryEventHandler DeletingDirectory;

		/// <summary>Raised after a directory tree is deleted, cancelled or failed.</summary>
		public event FTPDirectoryEventHandler DeletedDirectory;

		/// <summary>Creates the connection over the given client.</summary>
		protected FTPConnection(FTPClient ftpClient)
		{
			this.ftpClient = ftpClient;
			activeClient = ftpClient;
			ftpClient.ReplyReceived += new FTPMessageHandler(ftpClient_ReplyReceived);
			ftpClient.BytesTransferred += new BytesTransferredHandler(ftpClient_BytesTransferred);
		}

		/// <summary>The client of the current protocol.</summary>
		protected internal IFileTransferClient ActiveClient
		{
			get { return activeClient; }
			set { activeClient = value; }
		}

		internal void SetIsTransferring(bool isTransferring)
		{
			isTransferringData = isTransferring;
		}

		#region Connecting

		/// <summary>Connects; with AutoLogin also logs in and sets the type and directory.</summary>
		public virtual void Connect()
		{
			lock (clientLock)
			{
				CheckConnection(false);
				ActiveClient.Connect();
				try
				{
					if (autoLogin && PerformAutoLogin()) PostLogin();
				}
				catch
				{
					try
					{
						ActiveClient.Quit();
					}
					catch (Exception ex)
					{
						log.Debug("Quit after failed login: " + ex.Message);
					}
					throw;
				}
				OnConnected(true);
			}
		}

		/// <summary>Closes the connection.</summary>
		public void Close()
		{
			Close(false);
		}

		/// <summary>Closes the connection; an abrupt close ignores errors.</summary>
		public virtual void Close(bool abruptClose)
		{
			OnClosing();
			try
			{
				ActiveClient.Quit();
			}
			catch (Exception ex) when (abruptClose)
			{
				log.Debug("Abrupt close: " + ex.Message);
			}
		}

		/// <summary>True while connected.</summary>
		public bool IsConnected
		{
			get { return ActiveClient.IsConnected; }
		}

		/// <summary>Throws unless the connection is open (or closed) as required.</summary>
		protected internal void CheckConnection(bool shouldBeConnected)
		{
			if (shouldBeConnected && !IsConnected)
				throw new FTPException("The connection must be open");
			if (!shouldBeConnected && IsConnected)
				throw new FTPException("The connection must be closed");
		}

		/// <summary>Logs in with UserName and Password.</summary>
		protected virtual bool PerformAutoLogin()
		{
			OnLoggingIn(userName, password, false);
			ftpClient.Login(userName, password);
			OnLoggedIn(userName, password, true);
			return true;
		}

		/// <summary>Sets the transfer type, and the server directory when one is set.</summary>
		protected virtual void PostLogin()
		{
			ActiveClient.TransferType = ActiveClient.TransferType;
			if (serverDir != null) ActiveClient.ChDir(serverDir);
		}

		/// <summary>Called when connected.</summary>
		protected virtual void OnConnected(bool hasConnected)
		{
			log.Debug("Connected: " + hasConnected);
		}

		/// <summary>Called before closing.</summary>
		protected virtual void OnClosing()
		{
			log.Debug("Closing");
		}

		/// <summary>Raises LoggingIn.</summary>
		protected void OnLoggingIn(string userName, string password, bool hasLoggedIn)
		{
			if (areEventsEnabled && LoggingIn != null) LoggingIn(this, new FTPLogInEventArgs(userName, password, hasLoggedIn));
		}

		/// <summary>Raises LoggedIn.</summary>
		protected void OnLoggedIn(string userName, string password, bool hasLoggedIn)
		{
			if (areEventsEnabled && LoggedIn != null) LoggedIn(this, new FTPLogInEventArgs(userName, password, hasLoggedIn));
		}

		#endregion

		#region Operations

		/// <summary>Uploads a local file, relative to LocalDirectory.</summary>
		public virtual void UploadFile(string localPath, string remoteFile, bool append)
		{
			lock (clientLock)
			{
				CheckConnection(true);
				isTransferringData = true;
				try
				{
					ActiveClient.Put(RelativePathToAbsolute(localDir, localPath), remoteFile, append);
				}
				finally
				{
					isTransferringData = false;
				}
			}
		}

		/// <summary>Downloads a remote file to a local path, relative to LocalDirectory.</summary>
		public virtual void DownloadFile(string localPath, string remoteFile)
		{
			lock (clientLock)
			{
				CheckConnection(true);
				isTransferringData = true;
				try
				{
					ActiveClient.Get(RelativePathToAbsolute(localDir, localPath), remoteFile);
				}
				finally
				{
					isTransferringData = false;
				}
			}
		}

		/// <summary>Makes the next transfer continue from what is already there.</summary>
		public void ResumeTransfer()
		{
			ActiveClient.Resume();
		}

		/// <summary>Stops the running transfer, which throws FTPTransferCancelledException.</summary>
		public virtual void CancelTransfer()
		{
			ActiveClient.CancelTransfer();
		}

		/// <summary>The entries of a remote directory.</summary>
		public FTPFile[] GetFileInfos(string directory)
		{
			lock (clientLock)
			{
				CheckConnection(true);
				return ActiveClient.DirDetails(directory);
			}
		}

		/// <summary>The names in the current remote directory.</summary>
		public string[] GetFiles()
		{
			lock (clientLock)
			{
				CheckConnection(true);
				return ActiveClient.Dir();
			}
		}

		/// <summary>Changes the remote directory.</summary>
		public void ChangeWorkingDirectory(string directory)
		{
			lock (clientLock)
			{
				ActiveClient.ChDir(directory);
			}
		}

		/// <summary>Changes to the parent remote directory.</summary>
		public void ChangeWorkingDirectoryUp()
		{
			lock (clientLock)
			{
				ActiveClient.CdUp();
			}
		}

		/// <summary>Creates a remote directory.</summary>
		public void CreateDirectory(string directory)
		{
			lock (clientLock)
			{
				ActiveClient.MkDir(directory);
			}
		}

		/// <summary>Deletes a remote file.</summary>
		public void DeleteFile(string remoteFile)
		{
			lock (clientLock)
			{
				ActiveClient.Delete(remoteFile);
			}
		}

		/// <summary>Removes an empty remote directory.</summary>
		public void DeleteDirectory(string directory)
		{
			lock (clientLock)
			{
				ActiveClient.RmDir(directory);
			}
		}

		/// <summary>A path made absolute against the given directory, when there is one.</summary>
		protected internal static string RelativePathToAbsolute(string absolutePath, string relativePath)
		{
			return absolutePath == null ? relativePath : Path.Combine(absolutePath, relativePath);
		}

		#endregion

		#region Events

		/// <summary>Raises DeletingDirectory; false if a handler cancelled.</summary>
		protected bool OnDeletingDirectory(string directory)
		{
			FTPDirectoryEventArgs e = new FTPDirectoryEventArgs(directory, false, null);
			if (areEventsEnabled && DeletingDirectory != null) DeletingDirectory(this, e);
			return !e.Cancel;
		}

		/// <summary>Raises DeletedDirectory.</summary>
		protected void OnDeletedDirectory(string directory, bool cancelled, Exception ex)
		{
			if (areEventsEnabled && DeletedDirectory != null)
				DeletedDirectory(this, new FTPDirectoryEventArgs(directory, cancelled, ex));
		}

		/// <summary>Raises PropertyChanged.</summary>
		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (areEventsEnabled && PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>Passes a client's reply on as ReplyReceived.</summary>
		protected internal virtual void ftpClient_ReplyReceived(object sender, FTPMessageEventArgs e)
		{
			if (areEventsEnabled && ReplyReceived != null) ReplyReceived(this, e);
		}

		/// <summary>Passes a client's progress on as BytesTransferred.</summary>
		protected void ftpClient_BytesTransferred(object sender, BytesTransferredEventArgs e)
		{
			if (areEventsEnabled && BytesTransferred != null) BytesTransferred(this, e);
		}

		#endregion

		#region Properties

		/// <summary>The protocol.</summary>
		public abstract FileTransferProtocol Protocol { get; set; }

		/// <summary>The licence owner.</summary>
		public abstract string LicenseOwner { get; set; }

		/// <summary>The licence key.</summary>
		public abstract string LicenseKey { get; set; }

		/// <summary>The server's name or address.</summary>
		public virtual string ServerAddress
		{
			get { return ActiveClient.RemoteHost; }
			set { Set("ServerAddress", ServerAddress, value, delegate { ActiveClient.RemoteHost = value; }); }
		}

		/// <summary>The server's port.</summary>
		public virtual int ServerPort
		{
			get { return ActiveClient.ControlPort; }
			set { Set("ServerPort", ServerPort, value, delegate { ActiveClient.ControlPort = value; }); }
		}

		/// <summary>The user name.</summary>
		public string UserName
		{
			get { return userName; }
			set { Set("UserName", userName, value, delegate { userName = value; }); }
		}

		/// <summary>The password.</summary>
		public virtual string Password
		{
			get { return password; }
			set { Set("Password", password, value, delegate { password = value; }); }
		}

		/// <summary>True to log in on Connect.</summary>
		public bool AutoLogin
		{
			get { return autoLogin; }
			set { Set("AutoLogin", autoLogin, value, delegate { autoLogin = value; }); }
		}

		/// <summary>Passive or active data connections.</summary>
		public FTPConnectMode ConnectMode
		{
			get { return ftpClient.ConnectMode; }
			set { Set("ConnectMode", ConnectMode, value, delegate { ftpClient.ConnectMode = value; }); }
		}

		/// <summary>ASCII or binary transfers.</summary>
		public FTPTransferType TransferType
		{
			get { return ActiveClient.TransferType; }
			set
			{
				lock (clientLock)
				{
					Set("TransferType", TransferType, value, delegate { ActiveClient.TransferType = value; });
				}
			}
		}

		/// <summary>Base of relative local paths.</summary>
		public string LocalDirectory
		{
			get { return localDir; }
			set { Set("LocalDirectory", localDir, value, delegate { localDir = value; }); }
		}

		/// <summary>The remote directory: the current one when connected, else the one to start in.</summary>
		public string ServerDirectory
		{
			get
			{
				lock (clientLock)
				{
					return IsConnected && Protocol == FileTransferProtocol.FTP ? ftpClient.Pwd() : serverDir;
				}
			}
			set
			{
				lock (clientLock)
				{
					string old = ServerDirectory;
					if (IsConnected) ActiveClient.ChDir(value);
					Set("ServerDirectory", old, value, delegate { serverDir = value; });
				}
			}
		}

		/// <summary>Encoding of commands and replies.</summary>
		public virtual Encoding CommandEncoding
		{
			get { return ftpClient.ControlEncoding; }
			set { Set("CommandEncoding", CommandEncoding, value, delegate { ftpClient.ControlEncoding = value; }); }
		}

		/// <summary>Encoding of ASCII data.</summary>
		public virtual Encoding DataEncoding
		{
			get { return ActiveClient.DataEncoding; }
			set { Set("DataEncoding", DataEncoding, value, delegate { ActiveClient.DataEncoding = value; }); }
		}

		/// <summary>True if a failed download removes its partial file.</summary>
		public virtual bool DeleteOnFailure
		{
			get { return ActiveClient.DeleteOnFailure; }
			set { Set("DeleteOnFailure", DeleteOnFailure, value, delegate { ActiveClient.DeleteOnFailure = value; }); }
		}

		/// <summary>Size of the transfer buffer.</summary>
		public virtual int TransferBufferSize
		{
			get { return ActiveClient.TransferBufferSize; }
			set { Set("TransferBufferSize", TransferBufferSize, value, delegate { ActiveClient.TransferBufferSize = value; }); }
		}

		/// <summary>Bytes between BytesTransferred events.</summary>
		public virtual long TransferNotifyInterval
		{
			get { return ActiveClient.TransferNotifyInterval; }
			set { Set("TransferNotifyInterval", TransferNotifyInterval, value, delegate { ActiveClient.TransferNotifyInterval = value; }); }
		}

		/// <summary>True if listings raise BytesTransferred.</summary>
		public virtual bool TransferNotifyListings
		{
			get { return ActiveClient.TransferNotifyListings; }
			set { Set("TransferNotifyListings", TransferNotifyListings, value, delegate { ActiveClient.TransferNotifyListings = value; }); }
		}

		/// <summary>True while a transfer runs.</summary>
		public virtual bool IsTransferring
		{
			get { return isTransferringData; }
		}

		/// <summary>Applies a change and raises PropertyChanged when the value differs.</summary>
		private void Set<T>(string name, T oldValue, T newValue, Action apply)
		{
			apply();
			if (!Equals(oldValue, newValue)) OnPropertyChanged(name);
		}

		#endregion
	}
}
