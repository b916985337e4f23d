using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using System.ComponentModel;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Socks;
using EnterpriseDT.Util.License;
using EnterpriseDT.Net.Ftp.Http;
using EnterpriseDT.CF;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// An extended FTP client.
	/// <p>
	/// This class wraps the FTPClient API in a more user-friendly way.
	/// Users can set their connection arguments as properties and the
	/// component handles the FTP connection process. The class supports
	/// multiple transfer methods, concurrency (multiple simultaneous connections),
	/// automatically retrying failing transfers and other services that
	/// are not provided by the core FTPClient API.
	/// </p><p>
	/// All public methods of this class are thread-safe. This means that
	/// you can call this class from as many threads as you want without
	/// worrying about synchronization.
	/// </p>
	/// </summary>
	[ToolboxBitmapAttribute(typeof(ExFTPConnection))]
	public class ExFTPConnection : FTPConnection
	{
		#region Static

		/// <summary>
		/// The minimum keep alive period advised. Values lower than
		/// this will result in a warning being logged.
		/// </summary>
		private const int KEEP_ALIVE_PERIOD_WARN =  10;
		
		/// <summary>
		/// Default retry-count
		/// </summary>
		private const int DEFAULT_RETRY_COUNT = 3;
		
		/// <summary>
		/// Default retry-delay
		/// </summary>
		private const int DEFAULT_RETRY_DELAY = 5000; 

		#endregion

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// One named logger is shared by every message this class writes, including those from the
		/// keep-alive thread and the retry path.
		/// </summary>
		private Logger log = Logger.GetLogger("ExFTPConnection");


		#region Private fields

		#region FTP Connection fields
	
		/// <summary>
		/// The file transfer protocol to use.
		/// </summary>
		protected FileTransferProtocol ftpType = FileTransferProtocol.FTP;

		/// <summary>
		/// Handles HTTP transfers
		/// </summary>
		protected HttpClient httpClient = new HttpClient();

		/// <summary>
		/// Determines whether or not the transfer mode is automatically
		/// determined during multiple file transfers.
		/// </summary>
		private bool detectTransferMode = true;
		#endregion

		#region Keep Alive fields

		/// <summary>
		/// Sets whether or not the connection is kept alive when it is
		/// idle. Idle time is measured by the time between the last call
		/// to a method and the time at which it returns. Transfers do not
		/// keep the connection alive.
		/// </summary>
		private bool keepConnectionAliveIdle = true;

		/// <summary>
		/// Sets whether or not the connection is kept alive during file transfers
		/// </summary>
		private bool keepConnectionAliveTransfer = false;

		/// <summary>
		/// Connection keep alive period, in seconds
		/// </summary>
		private int keepAliveTime = 30;

		/// <summary>
		/// The keep connection alive thread
		/// </summary>
		private Thread keepAliveThread = null;

		/// <summary>
		/// True iff the thread should stop running
		/// </summary>
		private bool keepAliveRunning = false;

		/// <summary>
		/// The time of the last FTP reply received
		/// </summary>
		private DateTime lastReplyTime = DateTime.MinValue;

		#endregion
	
		#region Property loading and sync rule fields

		/// <summary>
		/// A flag to indicate if we are loading properties into this component
		/// </summary>
		protected bool loadingProperties = false;

		/// <summary>
		/// Sync rules object for use when none are specified
		/// </summary>
		private FTPSyncRules defaultSyncRules = new FTPSyncRules();

		#endregion


		#region File transfer retry fields

		/// <summary>
		/// Number of retries to be made on a file transfer
		/// </summary>
		private int retryCount = DEFAULT_RETRY_COUNT;

		/// <summary>
		/// Retry delay in milliseconds
		/// </summary>
		private int retryDelay = DEFAULT_RETRY_DELAY;

		#endregion

		#region File transfer integrity fields

		/// <summary>
		/// Determines whether or not uploaded files are integrity checked
		/// by matching sizes or CRCs with the remote file.
		/// </summary>
		private bool integrityCheckTransfers = false;

		/// <summary>
		/// True if compression should be used if possible
		/// </summary>
		protected bool compressionPreferred_ = false;

		/// <summary>
		/// True iff server is known to support SITE CRC
		/// </summary>
		private bool crcSupported = true;

		#endregion

		#region Licensing variables

		/// <summary>
		/// License key.
		/// </summary>
		protected string key;
	
		/// <summary>
		/// The license owner.
		/// </summary>
		protected string owner;

		#endregion

		#endregion 

		#region Constructors

		/// <summary>
		/// Creates and initializes a ExFTPConnection instance.
		/// </summary>
		public ExFTPConnection() : this(new ExFTPClient()) 
		{
			// Required designer variable.
			components = new System.ComponentModel.Container();
		}

		/// <summary>
		/// Protected constructor, set the control and data 
		/// connections.
		/// </summary>
		/// <param name="ftpClient">Underlying FTPClient used</param>
		protected ExFTPConnection(ExFTPClient ftpClient) : base(ftpClient)
		{
			// rops and synchronizer are built from this instance, so the multiple-file, delete,
			// listing and sync operations all run through this connection's own client and
			// settings.
			rops = new ConnRecursiveOperations(this);
			synchronizer = new FTPSynchronizer(this);
			// The change handler is attached to the proxy settings of the client active at
			// construction, so edits to those settings come back as "ProxySettings.<name>"
			// property changes.
			ExActiveClient.ProxySettings.PropertyChangeHandler = 
				new PropertyChangedEventHandler(OnProxySettingsChanged);
			// HTTP byte counts are sent to the same handler the FTP client uses, so
			// BytesTransferred fires whichever protocol is active.
			httpClient.BytesTransferred += new BytesTransferredHandler(
				ftpClient_BytesTransferred);
		}

		#endregion 
		
		#region Standard Component method overrides

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing"> Set <b>true</b> to release both managed
		/// and unmanaged resources; <b>false</b> to release only unmanaged
		/// resources.</param>
		protected override void Dispose(bool disposing)
		{
			// The connection is closed only when disposing, as Close talks to other managed
			// objects that may already be gone when called from a finalizer.
			if (disposing)
			{
				if (IsConnected)
				{
					// The argument true is passed to Close on every internal close path in this
					// class: on disposal, on a failed command and on a failed connection test.
					Close(true);
				}
				if(components != null)
					components.Dispose();
			}
			// The base is disposed last, after the connection has been closed.
			base.Dispose( disposing );
		}
		#endregion
		
		#region Protected methods

		/// <summary>
		/// Upon connection, start reply monitoring thread and unlock the connection.
		/// </summary>
		/// <param name="hasConnected"></param>
		protected override void OnConnected(bool hasConnected)
		{
			// The base runs first so the connection is fully set up before the error handler and
			// keep-alive thread are attached.
			base.OnConnected(hasConnected);

			// HTTP has no FTP control channel, so it gets neither the command-error handler nor
			// the idle keep-alive thread.
			if (hasConnected && Protocol != FileTransferProtocol.HTTP)
			{
				// catch any transfer errors
				ftpClient.control.CommandError += new FTPErrorEventHandler(ftpClient_CommandError);
	
				// The idle keep-alive starts only when KeepAliveIdle was already true at connect
				// time. Turning it on later goes through the KeepAliveIdle setter.
				if (keepConnectionAliveIdle)
					StartKeepAliveThread();
			}
		}

		/// <summary>
		/// The keep-alive loop is told to stop before the base closes, so it does not send PWD on a
		/// connection that is being torn down.
		/// </summary>
		protected override void OnClosing()
		{
			// This only clears the flag; the thread notices it on its next pass, within about 500
			// ms, and then exits.
			StopKeepAliveThread();
			base.OnClosing();
		}
		
		/// <summary>The count of keepalive threads running.</summary>
		private static int keepAliveThreadCount = 0;
		
		/// <summary>Mutex for keepalive thread count.</summary>
		private static object keepAliveThreadCountMutex = new object();
		
		/// <summary>
		/// Starts the keep alive thread.
		/// </summary>
		private void StartKeepAliveThread()
		{
			// At most one keep-alive thread runs per connection. A second start while one runs does
			// nothing; a thread that is stopping is replaced, and it exits on its next pass.
			if (keepAliveThread != null && keepAliveRunning) return;
			keepAliveThread = new Thread(new ThreadStart(KeepAliveRun));
			lock (keepAliveThreadCountMutex) 
			{ 
				// keepAliveThreadCount counts threads started across all instances. It is only
				// ever incremented here.
				keepAliveThreadCount++; 
			}
			// The running flag is set by the starter, so a stop that follows at once is not lost.
			keepAliveRunning = true;
			keepAliveThread.Start();
		}

		/// <summary>
		/// Stops the keep alive thread.
		/// </summary>
		private void StopKeepAliveThread()
		{
			// keepAliveThread is cleared by the thread itself on exit, not here.
			keepAliveRunning = false;
		}

		/// <summary>
		/// The keep alive thread.
		/// </summary>
		private void KeepAliveRun()
		{
			log.Debug("Starting KeepAlive thread with period {0}s", keepAliveTime);
			// The idle clock starts at thread start, so the first PWD comes no sooner than
			// KeepAlivePeriodSecs after the thread begins, rather than immediately from
			// DateTime.MinValue.
			lastReplyTime = System.DateTime.Now;

			// The loop ends when the connection drops, StopKeepAliveThread clears the flag or a
			// new thread replaces this one, whichever comes first.
			while (IsConnected && keepAliveRunning && keepAliveThread == Thread.CurrentThread)
			{
				// Any reply resets lastReplyTime through ftpClient_ReplyReceived, so normal
				// traffic postpones the next keep-alive.
				TimeSpan timeSinceReply = System.DateTime.Now - lastReplyTime;

				// Nothing is sent while a transfer is in progress. For example, with a 30 s period
				// and a reply 31 s ago, one PWD is sent, and its reply resets the clock.
				if (!IsTransferring && timeSinceReply.TotalSeconds > keepAliveTime)
				{
					log.Debug("KeepAlive - testing connection");
					// If the test fails, TestConnection closes the connection, and the next loop
					// check on IsConnected ends the thread. The lock keeps PWD from interleaving
					// with another thread's command.
					lock (clientLock) TestConnection();
				}
				// A 500 ms poll sets both how precisely the period is kept and how quickly a stop
				// request is noticed.
				Thread.Sleep(500);
			}
			log.Debug("KeepAlive thread finished.");
			// Clearing the field on exit, unless a new thread has replaced this one, is what allows
			// StartKeepAliveThread to create a new thread on a later connect.
			Interlocked.CompareExchange(ref keepAliveThread, null, Thread.CurrentThread);
		}
			
		/// <summary>
		/// Event handler - Handles FTPClient replies from
		/// server.
		/// </summary>
		/// <param name="sender">Sender of the reply</param>
		/// <param name="e">Server reply</param>
		protected internal override void ftpClient_ReplyReceived(object sender, FTPMessageEventArgs e)
		{
			base.ftpClient_ReplyReceived(sender, e);
			// The base handler runs first. Then the reply time is recorded, and the keep-alive
			// thread measures idleness from it.
			lastReplyTime = System.DateTime.Now;
		}

		/// <summary>
		/// FTP client error
		/// </summary>
		private void ftpClient_CommandError(object sender, FTPErrorEventArgs e)
		{
			// The transferring flag is cleared on any command error, so the keep-alive thread does
			// not stay paused after a failed transfer.
			isTransferringData = false;
			log.Error("Command error", e.Exception);
			if (areEventsEnabled && errorHandler != null)
			{
				errorHandler(this, e);
			}

			// The connection is closed only when the client reports it has lost the link. Plain
			// command errors leave it open.
			if (!ActiveClient.IsConnected)
			{
				try
				{
					// Errors from closing are swallowed, since this runs inside an error event and
					// the link is already down.
					Close(true);
				}
				catch {}
			}
		}

		/// <summary>
		/// Invokes a PWD to the server - used by KeepAlive
		/// </summary>
		/// <returns></returns>
		protected bool TestConnection()
		{
			// A PWD gives a round trip that changes no state on the server, and it is used both as
			// the keep-alive probe and as the reconnect check in retries.
			try
			{
				log.Debug("Testing connection");
				ftpClient.Pwd();
				// A reply counts as success here; the reply also goes through
				// ftpClient_ReplyReceived and resets the idle clock.
				return true;
			}
			catch (Exception ex)
			{
				log.Error("Connection test failed.  Closing...", ex);
				try
				{
					// Any failure closes the connection, so a caller that gets false sees
					// IsConnected go false.
					Close(true);
				}
				catch
				{
					log.Error(ex);
				}
				return false;
			}
		}

		/// <summary>
		/// Called when Socks settings have changed.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		protected virtual void OnProxySettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			// The prefix lets listeners tell a nested proxy setting apart from a top-level
			// property with the same name.
			OnPropertyChanged("ProxySettings."+e.PropertyName);
		}
		
		/// <summary>
		/// Overridden so that property changes are not fired prematurely when we are loading
		/// properties.
		/// </summary>
		/// <param name="propertyName"></param>
		protected override void OnPropertyChanged(string propertyName)
		{
			// While loadingProperties is true every change notification is dropped, so loading a
			// saved set of properties fires no per-property events.
			if (!loadingProperties)
			{
				base.OnPropertyChanged(propertyName);
			}
		}

		/// <summary>
		/// Called when pool-settings have changed.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void poolSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Pool setting changes are reported with a "ConcurrentTransferSettings." prefix, in
			// the same way as proxy settings.
			OnPropertyChanged("ConcurrentTransferSettings."+e.PropertyName);
		}

		/// <summary>
		/// Called when a synchronization of a local and a server directory
		/// is about to begin. Returns false if a handler cancelled it.
		/// </summary>
		protected internal virtual bool OnSynchronizing(
			string localDirectory,
			string serverDirectory)
		{
			// With no handler attached there is nothing to cancel, so synchronization always goes
			// ahead.
			if (synchronizingHandler != null)
			{
				FTPSyncEventArgs e = 
					new FTPSyncEventArgs(localDirectory, 
					serverDirectory, 
					true, false, null, null);
				
				// Handlers may set e.Cancel; its value after the raise decides whether the
				// synchronization runs.
				RaiseSynchronizing(e);

				// This returns true to proceed, which is the opposite sense of Cancel.
				return !e.Cancel;
			}
			return true;
		}

		/// <summary>
		/// Called when a synchronization of a local and a server directory
		/// has completed, been cancelled or failed.
		/// </summary>
		protected internal virtual void OnSynchronized(
			string localDirectory,
			string serverDirectory,
			bool cancelled,
			Exception ex, 
			FTPSyncResults results)
		{
			// One completion event covers success, cancellation and failure; handlers tell them
			// apart by cancelled and ex.
			RaiseSynchronized(new FTPSyncEventArgs(localDirectory, 
				serverDirectory, 
				false, cancelled, ex, results));
		}
		
		/// <summary>
		/// Called when a file is about to be synchronized.<p>
		/// This method allows customization of the synchronization process by
		/// the user.  The same event is raised for all types of synchronization
		/// (e.g. upload, download), the type is represented by SyncDirection.
		/// This method will actually handle the file and must set the Action
		/// property to an appropriate value.  Additional recursive actions may
		/// also be specified to be processed before the main action is carried
		/// out. See FTPSyncFileEventArgs for more information.
		/// </p>
		/// </summary>
		protected internal virtual void OnSynchronizingFile(
			FTPSyncFileEventArgs e)
		{
			// The handler is called directly here, without the areEventsEnabled check that
			// RaiseSynchronizingFile applies.
			if (synchronizingFileHandler != null)
			{
				synchronizingFileHandler(this, e);
			}
		}

		/// <summary>
		/// Checks to see if a transfer error should result in retry.
		/// Returns true if transfer operation is to be retried, false otherwise
		/// </summary>
		/// <param name="ex">The exception thrown</param>
		/// <param name="attemptNumber">The number of the attempt that this exception was thrown on</param>
		/// <returns>true if the transfer should be retried</returns>
		private bool ProcessTransferException(Exception ex, int attemptNumber)
		{
			// Only I/O, socket and malformed-reply errors are retried. Every other exception goes
			// straight back to the caller.
			if (ex is System.IO.IOException
				|| ex is System.Net.Sockets.SocketException
				|| ex is MalformedReplyException)
			{
				// With RetryCount 3, a failure on attempts 1 to 3 returns true, so up to four
				// attempts run. With RetryCount 0 the callers never reach this method.
				if (attemptNumber <= retryCount)
				{
					if (retryDelay > 0)
					{
						// The delay runs before the reconnect check, so a server that has just
						// dropped the link gets RetryDelay ms to recover.
						Thread.Sleep(retryDelay);
					}

					log.Error("Transfer error on attempt #" + attemptNumber
						+ " retrying: ", ex);

					// if the connection has broken, reconnect
					if (AutoLogin && !TestConnection())
					{
						log.Warn("Connection broken - attempting reconnect");
						
						try
						{
							Connect();
						}
						catch (Exception connectException)
						{
							log.Error("Reconnection attempt failed - giving up", connectException);
							// If reconnecting fails, the retry stops and the caller rethrows the
							// original transfer exception, not the connect error.
							return false;
						}
					}
					
					return true;
				}
				else
				{
					// attemptNumber is always at least 1 from the callers, so this message is
					// logged whenever retries run out.
					if (attemptNumber > 0)
					{
						log.Info("Failed " + attemptNumber + " attempts - giving up");
					}
					return false;
				}
			}
			
			return false;
		}

		#endregion
		
		#region Public methods

		#region Connecting and Logging In

		/// <summary>
		/// Connects to the FTP server identified by the properties,
		/// sets the transfer mode and working directory, if any.
		/// If AutoLogin is set then it also sends the UserName and
		/// Password properties in the FTP login sequence.
		/// </summary>
		[MethodIdentifierAttribute(MethodIdentifier.Connect)]
		public override void Connect()
		{
			// The license is checked before the client is unlocked and before any network
			// activity, so an invalid license fails without opening a socket.
			CheckLicense();
			// The active client is unlocked with the same owner and key that CheckLicense has just
			// verified.
			ExActiveClient.Unlock(owner, key);
			base.Connect();
		}
	
		/// <summary>
		/// Overridden to enable MODE Z compression.
		/// </summary>
		protected override void PostLogin()
		{
			// The base login steps finish first, because the MODE Z command must go to a logged-in
			// session.
			base.PostLogin();

			// CRC support is assumed again on each login, since a previous session may have turned
			// it off after a failed SITE CRC.
			crcSupported = true;


			// enable compression if supported
			if (ftpType != FileTransferProtocol.HTTP && compressionPreferred_)
			{
				// A server that refuses MODE Z only produces a warning. The session continues
				// uncompressed.
				try
				{
					((ExFTPClient)ftpClient).EnableModeZCompression();
				}
				catch (Exception ex)
				{
					log.Warn("Failed to enable MODE Z compression: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Performs the auto-login sequence for FTP connections
		/// (does nothing for HTTP connections).
		/// </summary>
		/// <returns>true if successful.</returns>
		protected override bool PerformAutoLogin()
		{
			// HTTP has no FTP login, but the login events are still raised so handlers see the
			// same sequence for both protocols.
			if (Protocol == FileTransferProtocol.HTTP) 
			{
				// false marks the before-login event, and true in the next call marks login as
				// done.
				OnLoggingIn(UserName, Password, false);
				OnLoggedIn(UserName, Password, true);
				return true;
			}
			else
			{
				return base.PerformAutoLogin();
			}
		}

		#endregion 

		#region Transfer methods

		/// <summary>
		/// This only calls the base; it is kept so the method can be overridden at this level.
		/// </summary>
		public override void CancelTransfer()
		{
			base.CancelTransfer();
		}

		/// <summary>
		/// FTP active client.
		/// </summary>
		protected internal IExFileTransferClient ExActiveClient
		{
			get
			{
				// This cast holds only while ActiveClient is the FTP client or the HTTP client,
				// and both are created as IExFileTransferClient types.
				return (IExFileTransferClient)ActiveClient;
			}
		}

		/// <summary>
		/// Used for multiple file transfers.
		/// </summary>
		internal AbstractRecursiveOperations RecursiveOperations
		{
			get
			{
				return rops;
			}
		}

		/// <summary>
		/// Transfers a file from this FTP connection to another.<p>
		/// Note that this method presumes that the connection is
		/// in PASSIVE mode.
		/// </summary>
		/// <param name="destination">FTP connection to transfer to.</param>
		/// <param name="sourceFile">File name on source host.</param>
		/// <param name="destinationFile">File name on destination host.</param>
		[MethodIdentifierAttribute(MethodIdentifier.TransferFileFXP, typeof(ExFTPConnection), typeof(string), typeof(string))]
		public void TransferFileFXP(ExFTPConnection destination, 
			string sourceFile, string destinationFile)
		{
			// FXP makes two FTP servers talk directly to each other, so both sides must use plain
			// FTP. HTTP and other protocols are refused before any command is sent.
			if (Protocol != FileTransferProtocol.FTP 
				|| destination.Protocol != FileTransferProtocol.FTP)
			{
				throw new FTPException("FXP is only supported for standard FTP");
			}
			
			FTPClient src = ftpClient;
			// This cast assumes the destination's active client is an FTPClient, which the
			// protocol check above makes sure of.
			FTPClient dst = (FTPClient)destination.ActiveClient;

			// Both connections are marked busy so neither keep-alive thread sends PWD in the
			// middle of the exchange.
			this.isTransferringData = true;
			destination.SetIsTransferring(true);

			try
			{
				// PASV on the source makes it listen; the destination then connects to it as if it
				// were a data connection.
				FTPReply reply = src.SendCommand("PASV");
				src.ValidateReply(reply, "227");
		
				string replyText = reply.ReplyText;

				// obtain the address and port specified by the server
				string passiveAddress = src.GetPASVAddress(replyText);

				// A 227 reply whose address cannot be parsed is reported as a malformed reply.
				if (passiveAddress == null)
				{
					throw new MalformedReplyException("Malformed PASV reply: " 
						+ replyText);
				}

				// The source's passive address is used unchanged as the PORT argument for the
				// destination.
				StringBuilder portCommand = new StringBuilder("PORT ")
					.Append(passiveAddress);
		
				// set the PORT string of the destination to the address and port
				// returned from the source
				reply = dst.SendCommand(portCommand.ToString());
				// Some servers answer PORT with 250 instead of 200, so both are accepted.
				dst.ValidateReply(reply, new string[] { "200", "250" });
		
				// establish store waiting on source
				reply = dst.SendCommand("STOR " + destinationFile);
								
				// STOR is sent before RETR so the destination is waiting when the source starts
				// sending.
				dst.ValidateReply(reply, new string[] { "125", "150",
					                                      "151", "350" });
				// retrieve file on destination
				reply = src.SendCommand("RETR " + sourceFile);
				// Only the preliminary replies are checked here. The completion reply comes after
				// the data and is read by ValidateTransfer below.
				if (reply.ReplyCode != "125" && reply.ReplyCode != "150")
				{
					// The destination's reply to STOR is read, whatever it says, before the source's
					// refusal is thrown, so the destination stays in step.
					try
					{
						dst.ValidateTransfer();
					}
					catch (Exception ex)
					{
						log.Debug("After refused RETR: " + ex.Message);
					}
				}
				src.ValidateReply(reply, new string[] { "125", "150" });	// actually 250 is also
				// allowed here but since it must be
				// sent after the data transfer,
				// we'll worry about it there
						
				// wait until the source has transferred the data
				dst.ValidateTransfer();
		
				// wait until the destination has received the data
				src.ValidateTransfer();
			}
			finally
			{
				// The busy flags are cleared on both sides, even after an error, so keep-alive can
				// resume.
				this.isTransferringData = false;
				destination.SetIsTransferring(false);
			}
		}
		
		/// <summary>
		///  Transfers the local file to the remote host as remoteFile
		/// </summary>
        public override void UploadFile(string localPath, string remoteFile,
			bool append)
		{
			// All uploads go through the locked version, so derived classes that call UploadFile
			// are also serialized.
			SyncUploadFile(localPath, remoteFile, append);
		}
		
		/// <summary>
		/// Synchronized version of upload file
		/// </summary>
		/// <param name="localPath"></param>
		/// <param name="remoteFile"></param>
		/// <param name="append"></param>
		[MethodIdentifierAttribute(MethodIdentifier.UploadFile, typeof(string), typeof(string), typeof(bool))]
		protected void SyncUploadFile(string localPath, string remoteFile, 
            bool append)
		{
			// The lock is held across every retry and the integrity check, so no other call can
			// use the connection between attempts.
			lock (clientLock) 
			{
				// Appends are never retried, because repeating them could write the same data to
				// the remote file twice.
				if (retryCount == 0 || append)
				{
					base.UploadFile(localPath, remoteFile, append);
				}
				else
				{
					// Attempts are counted from 1 so the count matches what
					// ProcessTransferException logs and compares.
					int attemptNumber = 1;

                    while (true)
                    {
                        try
                        {
                            // if we are resuming a transfer, then we need to skip
                            // the first X bytes where X is the size of the remote file
                            if (attemptNumber > 1 && TransferType == FTPTransferType.BINARY)
                            {
                                // Only binary retries resume, skipping the bytes the server
                                // already has. ASCII retries start again from the beginning,
                                // because byte counts change with line-ending conversion.
                                ResumeTransfer();
                            }

                            base.UploadFile(localPath, remoteFile, append);
                            break;
                        }
                        catch (Exception ex)
                        {
                            // A bare throw keeps the original stack trace when retrying is
                            // refused.
                            if (!ProcessTransferException(ex, attemptNumber)) throw;
                        }
                        attemptNumber++;
                    }
				}

				// The check runs after a successful upload, whichever path performed it.
				IntegrityCheckTransfer(localPath, remoteFile, append);
			}
		}

		/// <summary>
		/// Integrity check transfer if IntegrityCheckTransfers is true.
		/// </summary>
		/// <param name="localPath"></param>
		/// <param name="remoteFile"></param>
		/// <param name="append"></param>
		private void IntegrityCheckTransfer(string localPath, 
			string remoteFile, bool append)
		{
			// With integrity checking off, this method does nothing at all.
			if (integrityCheckTransfers) 
			{
				// A binary, non-append FTP transfer is the only case where local and remote bytes
				// should match exactly.
				if (ftpType != FileTransferProtocol.HTTP 
					&& !append
					&& TransferType == FTPTransferType.BINARY)
				{
					// CRC is tried first, and the code falls back to comparing sizes once the
					// server has rejected it.
					if (crcSupported)
					{
						try
						{	
							IntegrityCheckTransferCRC(localPath, remoteFile);
						}
						catch (FTPIntegrityCheckException)
						{
							// A real mismatch is passed to the caller. Only other FTP errors are
							// taken to mean the server lacks CRC support.
							throw;
						}
						catch (FTPException ex)
						{
							// The flag stays false until the next login, so later checks go
							// straight to comparing sizes.
							crcSupported = false;
							log.Debug("CRC checking not supported. Using size (" + ex.Message + ")");
							IntegrityCheckTransferSize(localPath, remoteFile);
						}
					}
					else
					{
						log.Debug("CRC checking not supported. Using size");
						IntegrityCheckTransferSize(localPath, remoteFile);
					}
				}
				else
				{
					log.Warn("Could not integrity check transfer - must be binary, FTP/FTPS and not append mode");
				}
			}
		}

		/// <summary>
		/// The remote CRC is fetched before the local file is read. If the server command fails, no
		/// local I/O has been done.
		/// </summary>
		private void IntegrityCheckTransferCRC(string localPath, string remoteFile) 
		{
			// get remote CRC
			uint remoteCRC = ExActiveClient.GetRemoteCRC(remoteFile);
			
			// get local CRC - default to absolute path
			string localCRCFile = localPath;
			// if relative...
			if (localDir != null)
			{
				// get absolute directory
				localCRCFile = RelativePathToAbsolute(localDir, localPath);
			}

			// get local CRC
			uint localCRC = ExActiveClient.GetLocalCRC(localCRCFile);
			
			// compare
			if (remoteCRC == localCRC)
			{
				log.Debug("CRCs match - files identical");
			}
			else
			{
				string err = string.Format("Integrity check failure - CRCs do not match ({0} != {1})", localCRC, remoteCRC);
				log.Error(err);
				throw new FTPIntegrityCheckException(err);
			}
		}

		/// <summary>
		/// This is a size comparison only, so two files of equal length are treated as identical
		/// even if their content differs.
		/// </summary>
		private void IntegrityCheckTransferSize(string localPath, string remoteFile)
		{
			// switch to binary
			FTPTransferType originalTransferType = TransferType;
			
			// SIZE is requested in binary mode, as some servers report a different size, or refuse
			// SIZE, in ASCII mode.
			if (originalTransferType == FTPTransferType.ASCII)
			{
				TransferType = FTPTransferType.BINARY;
			}
	
			// get remote size
			long remoteSize = ExActiveClient.Size(remoteFile);
			
			// switch back to others
			if (originalTransferType == FTPTransferType.ASCII)
			{
				// The caller's ASCII mode is put back so later transfers keep their setting.
				TransferType = FTPTransferType.ASCII;
			}
			
			// get file size, resolving a relative path as the CRC check does
            FileInfo localFile = new FileInfo(localDir != null ? RelativePathToAbsolute(localDir, localPath) : localPath);

			// compare
            if (remoteSize == localFile.Length)
			{
				log.Debug("Sizes match - files assumed identical");
			}
			else
			{
				string err = "Integrity check failure - sizes do not match (" + localFile.Length + " != " + remoteSize + ")";
				log.Error(err);
				throw new FTPIntegrityCheckException(err);
			}
		}

		/// <summary>
		/// Uploads a directory including all files and subdirectories into
		/// the current host and directory.
		/// </summary>
		/// <param name="localDirectory">Local directory path.</param>
		/// <param name="remoteDirectory">Remote directory path.</param>
		[MethodIdentifierAttribute(MethodIdentifier.UploadDirectory, typeof(string), typeof(string))]
		public virtual void UploadDirectory(string localDirectory,
			string remoteDirectory)
		{
			// "*" with subdirectories enabled means the whole local tree is sent.
			UploadMultiple(localDirectory, remoteDirectory, 
				"*", true);
		}

		/// <summary>
		/// Sends all matching files in a directory to the server.
		/// </summary>
		/// <remarks>
		/// <p>
		/// A base directory path may or may not be specified within
		/// the wildcard expression - i.e. both relative and absolute
		/// directory names are allowed. The <b>LocalDirectory</b> property
		/// may also be set to specify a default base directory (see
		/// note on <b>LocalDirectory</b>).
		/// </p><p>
		/// Any path characters contained in the wildcard must be forward
		/// slashes and not backwards slashes.  For example : "c:/temp/*.txt"
		/// not "c:\temp\*.txt".
		/// </p><p>
		/// This method was formally a wrapper around the 
		/// UploadMultiple(localDirectory, remoteDirectory, wildcard, includeSubDirs)
		/// method.  This method constructs a file filter from the wildcard string
		/// and then uploads to the current <b>RemoteDirectory</b>.
		/// </p>
		/// </remarks>
		/// <param name="localDirectory">The local host directory.</param>
		/// <param name="wildcard">Matching wildcard pattern, e.g. "*.txt".</param>
		public virtual void UploadMultiple(string localDirectory,
			string wildcard)
		{
			SyncUploadMultiple(localDirectory, wildcard);
		}

		/// <summary>
		/// Synchronized UploadMultiple(String, String)
		/// </summary>
		/// <see cref="EnterpriseDT.Net.Ftp.ExFTPClient.UploadMultiple(String, String)"/>
		[MethodIdentifierAttribute(MethodIdentifier.UploadMultiple, typeof(string), typeof(string))]
		protected void SyncUploadMultiple(string localDirectory,
			string wildcard)
		{
			// This and the other locked multiple-file methods hold the lock for the whole batch,
			// so other calls wait until every file is done.
			lock (clientLock) 
			{
				// build absolute path if relative
				string dir = localDirectory;
				// When LocalDirectory is set, relative paths are resolved against it. Otherwise
				// the path is passed through unchanged.
				if (localDir != null)
				{
					dir = RelativePathToAbsolute(localDir, localDirectory);
				}

				// Files go to the current remote directory, and each file's mode is chosen by
				// extension when DetectTransferMode is on.
				rops.PutFilesIntoCurrentDir(dir,
					wildcard, detectTransferMode);
			}
		}
		
		/// <summary>
		/// Sends all matching files in a directory to the server.
		/// </summary>
		/// <remarks>
		/// <p>
		/// A base directory path may or may not be specified within
		/// the wildcard expression - i.e. both relative and absolute
		/// directory names are allowed. The <b>LocalDirectory</b> property
		/// may also be set to specify a default base directory (see
		/// note on <b>LocalDirectory</b>).
		/// </p><p>
		/// This method was formally a wrapper around the 
		/// UploadMultiple(localDirectory, remoteDirectory, filter, includeSubDirs)
		/// method.  This method uploads to the current <b>RemoteDirectory</b>.
		/// </p>
		/// </remarks>
		/// <param name="localDirectory">The local host directory.</param>
		/// <param name="filter">Matching file name filter</param>
		public virtual void UploadMultiple(string localDirectory,
			FileFilter filter)
		{
			SyncUploadMultiple(localDirectory, filter);
		}
		
		/// <summary>
		/// Synchronized UploadMultiple(String, FileFilter)
		/// </summary>
		/// <see cref="EnterpriseDT.Net.Ftp.ExFTPClient.UploadMultiple(String, FileFilter)"/>
		[MethodIdentifierAttribute(MethodIdentifier.UploadMultiple, typeof(string), typeof(FileFilter))]
		protected void SyncUploadMultiple(string localDirectory,
			FileFilter filter)
		{
			lock (clientLock) 
			{
				// build absolute path if relative
				string dir = localDirectory;
				if (localDir != null)
				{
					dir = RelativePathToAbsolute(localDir, localDirectory);
				}

				rops.PutFilesIntoCurrentDir(dir,
					filter, detectTransferMode);
			}
		}
		
		/// <summary>
		/// Sends all matching files to the remote host.<p>
		/// A base directory path may or may not be specified within
		/// the wildcard expression - i.e. both relative and absolute
		/// directory names are allowed. The <b>LocalDirectory</b> property
		/// may also be set to specify a default base directory (see
		/// note on <b>LocalDirectory</b>).
		/// </p><p>
		/// Any path characters contained in the wildcard must be forward
		/// slashes and not backwards slashes.  For example : "c:/temp/*.txt"
		/// not "c:\temp\*.txt".
		/// </p>
		/// </summary>
		/// <param name="localDirectory">The local host directory.</param>
		/// <param name="remoteDirectory">Remote directory path.</param>
		/// <param name="wildcard">Matching wildcard pattern, e.g. "*.txt".</param>
		/// <param name="includeSubDirs">True to include subdirectories in the upload.</param>
		public virtual void UploadMultiple(string localDirectory,
			string remoteDirectory,
			string wildcard, bool includeSubDirs)
		{
			SyncUploadMultiple(localDirectory, remoteDirectory,
				wildcard, includeSubDirs);
		}

		/// <summary>
		/// Synchronized UploadMultiple(String, String, String, bool)
		/// </summary>
		/// <see cref="EnterpriseDT.Net.Ftp.ExFTPClient.UploadMultiple(String, String, String, bool)"/>
		[MethodIdentifierAttribute(MethodIdentifier.UploadMultiple, typeof(string), typeof(string), typeof(string), typeof(bool))]
		protected void SyncUploadMultiple(string localDirectory,
			string remoteDirectory, string wildcard, bool includeSubDirs)
		{
			lock (clientLock) 
			{
				// build absolute path if relative
				string dir = localDirectory;
				if (localDir != null)
				{
					dir = RelativePathToAbsolute(localDir, localDirectory);
				}

				// This overload names the remote target directory, unlike the current-directory
				// versions.
				rops.Put(dir, remoteDirectory,
					wildcard, detectTransferMode, includeSubDirs);
			}
		}
		
		/// <summary>
		/// Sends all matching files to the remote host.
		/// </summary>
		/// <param name="localDirectory">The local host diretory.</param>
		/// <param name="remoteDirectory">Remote directory path.</param>
		/// <param name="filter">Matching file name filter.</param>
		/// <param name="includeSubDirs">True to include subdirectories in the upload.</param>
		public virtual void UploadMultiple(string localDirectory,
			string remoteDirectory,
			FileFilter filter, bool includeSubDirs)
		{
			SyncUploadMultiple(localDirectory, remoteDirectory,
				filter, includeSubDirs);
		}
		
		/// <summary>
		/// Synchronized UploadMultiple(String, String, FileFilter, bool)
		/// </summary>
		/// <see cref="EnterpriseDT.Net.Ftp.ExFTPClient.UploadMultiple(String, String, FileFilter, bool)"/>
		[MethodIdentifierAttribute(MethodIdentifier.UploadMultiple, typeof(string), typeof(string), typeof(FileFilter), typeof(bool))]
		protected void SyncUploadMultiple(string localDirectory,
			string remoteDirectory, FileFilter filter, bool includeSubDirs)
		{
			lock (clientLock) 
			{
				// build absolute path if relative
				string dir = localDirectory;
				if (localDir != null)
				{
					dir = RelativePathToAbsolute(localDir, localDirectory);
				}

				rops.Put(dir, remoteDirectory,
					filter, detectTransferMode, includeSubDirs);
			}
		}

		/// <summary>
		/// Receives the remote file from the remote host and stores it inside a
		/// file within localPath.
		/// </summary>
        public override void DownloadFile(string localPath, string remoteFile)
		{
			SyncDownloadFile(localPath, remoteFile);
		}

		/// <summary>
		/// This is the locked download that every DownloadFile call goes through.
		/// </summary>
		[MethodIdentifierAttribute(MethodIdentifier.DownloadFile, typeof(string), typeof(string))]
		protected void SyncDownloadFile(string localPath, string remoteFile)
		{
			lock (clientLock) 
			{
				// With RetryCount 0, one download attempt is made and then the integrity check.
				if (retryCount == 0)
				{
					base.DownloadFile(localPath, remoteFile);
				}
				else
				{
					int attemptNumber = 1;
                    while (true)
                    {
                        try
                        {
                            // if we are resuming a transfer, then we need to skip
                            // the first X bytes where X is the size of the local file
                            if (attemptNumber > 1 && TransferType == FTPTransferType.BINARY)
                            {
                                // This is the same resume rule as for uploads: binary retries
                                // continue from the local file's current length.
                                ResumeTransfer();
                            }

                            log.Debug("Attempt #" + attemptNumber);
                            base.DownloadFile(localPath, remoteFile);
                            break;
                        }
                        catch (Exception ex)
                        {
                            if (!ProcessTransferException(ex, attemptNumber)) throw;
                        }
                        attemptNumber++;
                    }
				}

				// Downloads are never append operations, so false is passed and the integrity
				// check can apply.
				IntegrityCheckTransfer(localPath, remoteFile, false);
			}
		}

		/// <summary>
		/// Downloads a directory including all files and subdirectories from
		/// the current host and directory to the passed directory.
		/// </summary>
		/// <param name="localDirectory">Local directory path.</param>
		/// <param name="remoteDirectory">Remote directory path.</param>
		[MethodIdentifierAttribute(MethodIdentifier.DownloadDirectory, typeof(string), typeof(string))]
		public virtual void DownloadDirectory(string localDirectory,
			string remoteDirectory)
		{
			// "*" with subdirectories enabled fetches the whole remote tree.
			DownloadMultiple(localDirectory, remoteDirectory, "*", true);
		}

		/// <summary>
		/// Retrieves all matching files from the remote host to the
		/// passed local directory.
		/// </summary>
		/// <remarks>
		/// <p>
		/// A base directory path may or may not be specified within
		/// the wildcard expression - i.e. both relative and absolute
		/// directory names are allowed. The <b>LocalDirectory</b> property
		/// may also be set to specify a default base directory (see
		/// note on <b>LocalDirectory</b>).
		/// </p>
		/// <p>
		/// This method downloads from the current remote directory.
		/// </p>
		/// </remarks>
		/// <param name="localDirectory">The local host directory.</param>
		/// <param name="wildcard">Matching wildcard pattern.</param>
		public void DownloadMultiple(string localDirectory,
			string wildcard)
		{
			SyncDownloadMultiple(localDirectory, wildcard);
		}

		/// <summary>
		/// Synchronized DownloadMultiple(String, String)
		/// </summary>
		[MethodIdentifierAttribute(MethodIdentifier.DownloadMultiple, typeof(string), typeof(string))]
		protected void SyncDownloadMultiple(string localDirectory,
			string wildcard)
		{
			lock (clientLock) 
			{
				// build absolute path if relative
				string dir = localDirectory;
				if (localDir != null)
				{
					dir = RelativePathToAbsolute(localDir, localDirectory);
				}

				// Files come from the current remote directory into dir, with the mode detected
				// per file when enabled.
				rops.GetFilesFromCurrentDir(dir, wildcard,
					detectTransferMode);
			}
		}

		/// <summary>
		/// Retrieves all matching files from the remote host to the
		/// passed local directory.
		/// </summary>
		/// <remarks>
		/// <p>
		/// A base directory path may or may not be specified within
		/// the wildcard expression - i.e. both relative and absolute
		/// directory names are allowed. The <b>LocalDirectory</b> property
		/// may also be set to specify a default base directory (see
		/// note on <b>LocalDirectory</b>).
		/// </p>
		/// <p>
		/// This method downloads from the current remote directory.
		/// </p>
		/// </remarks>
		/// <param name="localDirectory">The local host directory.</param>
		/// <param name="filter">Matching file name filter.</param>
		public void DownloadMultiple(string localDirectory,
			FileFilter filter)
		{
			SyncDownloadMultiple(localDirectory, filter);
		}
		
		/// <summary>
		/// Synchronized DownloadMultiple(String, FileFilter)
		/// </summary>
		[MethodIdentifierAttribute(MethodIdentifier.DownloadMultiple, typeof(string), typeof(FileFilter))]
		protected void SyncDownloadMultiple(string localDirectory,
			FileFilter filter)
		{
			lock (clientLock) 
			{
				// build absolute path if relative
				string dir = localDirectory;
				if (localDir != null)
				{
					dir = RelativePathToAbsolute(localDir, localDirectory);
				}

				rops.GetFilesFromCurrentDir(dir, filter,
					detectTransferMode);
			}
		}

		/// <summary>
		/// Retrieves all matching files to the local host.
		/// </summary>
		/// <remarks>
		/// <p>
		/// A base directory path may or may not be specified within
		/// the wildcard expression - i.e. both relative and absolute
		/// directory names are allowed. The <b>LocalDirectory</b> property
		/// may also be set to specify a default base directory (see
		/// note on <b>LocalDirectory</b>).
		/// </p>
		/// <p>
		/// Any path characters contained in the wildcard must be forward
		/// slashes and not backwards slashes.  For example : "c:/temp/*.txt"
		/// not "c:\temp\*.txt".
		/// </p>
		/// </remarks>
		/// <param name="localDirectory">The local host directory.</param>
		/// <param name="remoteDirectory">Remote directory path.</param>
		/// <param name="wildcard">Matching wildcard pattern.</param>
		/// <param name="includeSubDirs">True to include subdirs in the retrieval.</param>
		public void DownloadMultiple(string localDirectory, 
			string remoteDirectory,
			string wildcard, bool includeSubDirs)
		{
			SyncDownloadMultiple(localDirectory, remoteDirectory,
				wildcard, includeSubDirs);
		}
		
		/// <summary>
		/// Synchronized DownloadMultiple(string, string, string, bool)
		/// </summary>
		[MethodIdentifierAttribute(MethodIdentifier.DownloadMultiple, typeof(string), typeof(string), typeof(string), typeof(bool))]
		protected void SyncDownloadMultiple(string localDirectory,
			string remoteDirectory,
			string wildcard, bool includeSubDirs)
		{
			lock (clientLock) 
			{
				// build absolute path if relative
				string dir = localDirectory;
				if (localDir != null)
				{
					dir = RelativePathToAbsolute(localDir, localDirectory);
				}

				rops.Get(dir, remoteDirectory,
					wildcard, detectTransferMode, includeSubDirs);
			}
		}
		
		/// <summary>
		/// Retrieves all matching files to the local host.
		/// </summary>
		/// <param name="localDirectory">The local host diretory.</param>
		/// <param name="remoteDirectory">Remote directory path.</param>
		/// <param name="filter">Matching file name filter.</param>
		/// <param name="includeSubDirs">True to include subdirs in the retrieval.</param>
		public void DownloadMultiple(string localDirectory,
			string remoteDirectory,
			FileFilter filter, bool includeSubDirs)
		{
			SyncDownloadMultiple(localDirectory, remoteDirectory,
				filter, includeSubDirs);
		}
		
		/// <summary>
		/// Synchronized DownloadMultiple(string, string, FileFilter, bool)
		/// </summary>
		[MethodIdentifierAttribute(MethodIdentifier.DownloadMultiple, typeof(string), typeof(string), typeof(FileFilter), typeof(bool))]
		protected void SyncDownloadMultiple(string localDirectory,
			string remoteDirectory,
			FileFilter filter, bool includeSubDirs)
		{
			lock (clientLock) 
			{
				// build absolute path if relative
				string dir = localDirectory;
				if (localDir != null)
				{
					dir = RelativePathToAbsolute(localDir, localDirectory);
				}

				rops.Get(dir, remoteDirectory, filter, detectTransferMode, includeSubDirs);
			}
		}

		#endregion

		#region Deletion methods

		/// <summary>
		/// Deletes multiple files from the current remote directory according
		/// to a wildcard.
		/// </summary>
		/// <param name="wildcard">File wildcard pattern.</param>
		[MethodIdentifierAttribute(MethodIdentifier.DeleteMultipleFiles, typeof(string))]
		public virtual void DeleteMultipleFiles(string wildcard)
		{
			lock (clientLock) 
			{
				// This deletes files in the current remote directory only, without going into
				// subdirectories.
				rops.DeleteFilesCurrentDir(wildcard);
			}
		}
		
		/// <summary>
		/// Deletes multiple files from the current remote directory according
		/// to a file filter.
		/// </summary>
		/// <param name="filter">FTPFileFilter object.</param>
		[MethodIdentifierAttribute(MethodIdentifier.DeleteMultipleFiles, typeof(FileFilter))]
		public virtual void DeleteMultipleFiles(FileFilter filter)
		{
			lock (clientLock) 
			{
				rops.DeleteFilesCurrentDir(filter);
			}
		}

		/// <summary>
		/// Deletes multiple files from the passed remote directory according
		/// to a wildcard.
		/// </summary>
		/// <param name="remoteDirectory">Remote directory path.</param>
		/// <param name="wildcard">File wildcard pattern.</param>
		/// <param name="includeSubDirs">True to include subdirectories in the delete.</param>
		[MethodIdentifierAttribute(MethodIdentifier.DeleteMultipleFiles, typeof(string), typeof(string), typeof(bool))]
		public virtual void DeleteMultipleFiles(string remoteDirectory, 
			string wildcard, bool includeSubDirs)
		{
			lock (clientLock) 
			{
				rops.DeleteFiles(remoteDirectory, wildcard, includeSubDirs);
			}
		}
		
		/// <summary>
		/// Deletes multiple files from the passed remote directory according
		/// to a file filter.
		/// </summary>
		/// <param name="remoteDirectory">The directory for the deletion.</param>
		/// <param name="filter">FTPFileFilter object</param>
		/// <param name="includeSubDirs">True to include subdirectories in the delete.</param>
		[MethodIdentifierAttribute(MethodIdentifier.DeleteMultipleFiles, typeof(string), typeof(FileFilter), typeof(bool))]
		public virtual void DeleteMultipleFiles(string remoteDirectory,
			FileFilter filter, bool includeSubDirs)
		{
			lock (clientLock) 
			{
				rops.DeleteFiles(remoteDirectory, filter, includeSubDirs);
			}
		}

		/// <summary>
		/// Deletes all files and directories in the current remote directory.<p>
		/// </summary>
		/// <remarks>
		/// This method raises DeletingDirectory and DeletedDirectory events
		/// that can be used for fine-grained control over the deletion process.
		/// </remarks>
		/// <param name="remoteDirectory">The directory to delete.</param>
		[MethodIdentifierAttribute(MethodIdentifier.DeleteDirectoryTree, typeof(string))]
		public virtual void DeleteDirectoryTree(string remoteDirectory)
		{			  
            // These are kept outside the try so the finally block can report the outcome.
            Exception exception = null;
            bool cancelled = false;

			lock (clientLock) 
			{
				try
				{
					// A DeletingDirectory handler can veto the deletion. The veto is then reported
					// as cancelled, not as an error.
					if (OnDeletingDirectory(remoteDirectory))
					{
						rops.Delete(remoteDirectory);
					} 
					else
					{
						cancelled = true;
					}
				}
				catch (Exception ex)
				{
					exception = ex;
					// The exception is recorded for the DeletedDirectory event and then rethrown
					// to the caller.
					throw;
				}
                finally
                {
                    // DeletedDirectory is raised on success, on cancellation and on failure alike.
                    OnDeletedDirectory(remoteDirectory, cancelled, exception);
                }
			}
		}

		#endregion

		#region Synchronization methods / class

		/// <summary>
		/// Synchronizes the contents of the local and remote directories.<p>
		/// This method uses the instance SyncRules object.<n/>
		/// This method downloads/uploads/deletes the files from the server/client
		/// in order to bring the server/client into synchronization with the client/server
		/// according to the SyncRules object.
		/// </summary>
		/// <see cref="SyncRules"/>
		/// <returns>The results of the synchronize operation.</returns>
		public FTPSyncResults Synchronize()
		{
			// With all arguments null, LocalDirectory, ServerDirectory and DefaultSyncRules are
			// used.
			return Synchronize(null, null, null);
		}

		/// <summary>
		/// Synchronizes the contents of the local and remote directories.<p>
		/// This method uses the instance SyncRules object.<n/>
		/// This method downloads/uploads/deletes the files from the server/client
		/// in order to bring the server/client into synchronization with the client/server
		/// according to the SyncRules object.
		/// <p>
		/// <b>NB</b> This method may be used with GuiThreadQueue members
		/// and obtain possible threading related performance gains,
		/// as per the GuiThreadQueue property of this connection.
		/// </p>
		/// </summary>
		/// <param name="localDirectory">The local directory.</param>
		/// <param name="serverDirectory">The server directory.</param>
		/// <see cref="SyncRules"/>
		/// <returns>The results of the synchronize operation.</returns>
		public FTPSyncResults Synchronize(string localDirectory, 
            string serverDirectory)
		{
			return Synchronize(localDirectory, serverDirectory, null);
		}

		/// <summary>
		/// Synchronizes the contents of the local and remote directories.<p>
		/// This method downloads/uploads/deletes the files from the server/client
		/// in order to bring the server/client into synchronization with the client/server
		/// according to the SyncRules specified.
		/// </summary>
		/// <param name="syncRules">Sync rules used to control synchronization.</param>
		/// <returns>The results of the synchronize operation.</returns>
		public FTPSyncResults Synchronize(FTPSyncRules syncRules)
		{
			return Synchronize(null, null, syncRules);
		}

		/// <summary>
		/// Synchronizes the contents of the local and remote directories.<p>
		/// This method downloads/uploads/deletes the files from the server/client
		/// in order to bring the server/client into synchronization with the client/server
		/// according to the SyncRules specified.
		/// <p>
		/// <b>NB</b> This method may be used with GuiThreadQueue members
		/// and obtain possible threading related performance gains,
		/// as per the GuiThreadQueue property of this connection.
		/// </p>
		/// </summary>
		/// <param name="localDirectory">The local directory.</param>
		/// <param name="serverDirectory">The server directory.</param>
		/// <param name="syncRules">Sync rules used to control synchronization.</param>
		/// <returns>The results of the synchronize operation.</returns>
		public FTPSyncResults Synchronize(string localDirectory, 
            string serverDirectory, FTPSyncRules syncRules)
		{
			// Each null argument falls back to its instance setting on its own, so callers can
			// override just one.
			return synchronizer.Synchronize(
				syncRules != null?syncRules:defaultSyncRules,
				localDirectory != null?localDirectory:LocalDirectory,
				serverDirectory != null?serverDirectory:ServerDirectory);
		}

		#endregion

		#region File/dir listing methods (recursive)

		/// <summary>
		/// Lists detailed information about a directory and its subdirectories using
		/// the current host and directory.
		/// </summary>
		/// <param name="directory">The directory to recurse.</param>
		/// <param name="includeSubdirectories">Recurse subdirs.</param>
		/// <returns>FTPFile[] array.</returns>
		[MethodIdentifierAttribute(MethodIdentifier.GetFileInfos, typeof(string), typeof(bool))]
		public FTPFile[] GetFileInfos(string directory, bool includeSubdirectories)
		{
			// Only the recursive listing takes the lock here. The flat listing is left to
			// GetFileInfos(string).
			if (includeSubdirectories)
			{
				lock (clientLock) 
				{
					return rops.DirDetails(directory);
				}
			}
			else
			{
				return GetFileInfos(directory);
			}
		}
		
		/// <summary>
		/// Lists detailed information about a directory and its subdirectories using
		/// the current host and directory.
		/// </summary>
		/// <param name="directory">The directory to search.</param>
		/// <param name="wildcard">Matching wildcard expression.</param>
		/// <param name="includeSubdirectories">True to recurse directories.</param>
		/// <returns>Array of FTPFile information.</returns>
		[MethodIdentifierAttribute(MethodIdentifier.GetFileInfos, typeof(string), typeof(string), typeof(bool))]
		public FTPFile[] GetFileInfos(string directory,
			string wildcard, bool includeSubdirectories)
		{
			FTPFile[] list;

			lock (clientLock) 
			{
				if (includeSubdirectories)
				{
					list = rops.DirDetails(directory,
						wildcard);
				}
				else
				{
					// A null or empty directory means the wildcard alone is listed, relative to
					// the current remote directory.
					if (directory == null || directory == "")
					{
						directory = wildcard;
					}
					else
					{
						if (!directory.EndsWith("/"))
						{
							directory += "/";
						}
						directory += wildcard;
					}

					// A single flat listing of the combined path is made, and the server applies
					// the wildcard.
					list = GetFileInfos(directory);
				}
			}

			return list;
		}

		#endregion

		#region Properties

		#region Connection and Login Properties

		/// <summary>
		/// File transfer protocol to use.
		/// </summary>
		[PropertyOrder(0)]
		[Category("Connection")]	
		[Description("File transfer protocol to use.")]
		[DefaultValue(FileTransferProtocol.FTP)]
		public override FileTransferProtocol Protocol
		{
			get { return ftpType; }
			set 
			{
				// The protocol cannot change while connected; the check runs before any field is
				// touched.
				CheckConnection(false);

				bool isChanged = ftpType != value;

				if (value == FileTransferProtocol.HTTP) 
				{				
					// Switching protocol swaps the active client, so properties read through
					// ActiveClient follow the new protocol.
					ActiveClient = httpClient;
				}
				else 
				{
					ActiveClient = ftpClient;
				}

				// ftpType still holds the old protocol here, which is why the assignment comes
				// after these checks. A port is swapped only while it still has the old protocol's
				// default, so FTP on 21 becomes 80 for HTTP, and HTTP on 80 becomes 21.
				if (isChanged 
					&& ftpType == FileTransferProtocol.FTP && ServerPort == 21) 
				{
					ServerPort = 80;
				}
				else if (isChanged 
					&& ftpType == FileTransferProtocol.HTTP && ServerPort == 80) 
				{
					ServerPort = 21;
				}

				ftpType = value;
				// The change event fires once, after the port and the active client are both
				// updated.
				if (isChanged) OnPropertyChanged("Protocol");
			}
		}
		
		/// <summary>
		/// The domain-name or IP address of the FTP server.
		/// </summary>
		[Category("Connection")]
		[Description("The domain-name or IP address of the FTP server.")]
		[DefaultValue(null)]
		public override string ServerAddress
		{
			get
			{
			    return base.ServerAddress;
			}
			set
			{
				// The old value is read before either client is updated, so the change test
				// compares against the previous address.
				bool isChanged = ServerAddress != value;
				// Both clients are kept in step, so switching protocol later keeps the same host.
				ftpClient.RemoteHost = value;
				httpClient.RemoteHost = value;
				if (isChanged) OnPropertyChanged("ServerAddress");
			}
		}
			
		/// <summary>
		/// Port on the server to which to connect.
		/// </summary>
		[Category("Connection")]
		[Description("Port on the server to which to connect.")]
		[DefaultValue(21)]
		public override int ServerPort
		{
			get
			{
				return base.ServerPort;
			}
			set
			{
				bool isChanged = ServerPort != value;
				// Both clients get the port, so it survives a protocol switch.
				ftpClient.ControlPort = value;
				httpClient.ControlPort = value;
				if (isChanged) OnPropertyChanged("ServerPort");
			}
		}

		/// <summary>
		/// Password of account on the server.
		/// </summary>
		[Category("Connection")]
		[PropertyOrder(4)]
		[Description("Password of account on the server.")]
		[DefaultValue(null)]
		public override string Password
		{
			set 
			{
				base.Password = value;
			}
			get
			{
				return base.Password;
			}
		}

		/// <summary>
		/// The character encoding to use for FTP control commands.
		/// </summary>
		[Category("FTP/FTPS")]
		[Description("The character-encoding to use for FTP control commands.")]
		[DefaultValue(null)]
		public override Encoding CommandEncoding
		{
			get
			{
				return base.CommandEncoding;
			}
			set
			{
				base.CommandEncoding = value;
			}
		}

		#endregion

		#region Transfer properties

		/// <summary>
		/// True while a transfer is in progress.
		/// </summary>
		[Browsable(false)]
		public override bool IsTransferring
		{
			get
			{
				return base.IsTransferring;
			}
		}

		/// <summary>
		/// Controls if a file is deleted or not when a failure
		/// occurs while it is transferred.
		/// </summary>
		[Category("Transfer")]
		[Description("Controls whether or not a file is deleted when a failure occurs while it is transferred.")]
		[DefaultValue(true)]
		public override bool DeleteOnFailure
		{
			set 
			{
				bool isChanged = DeleteOnFailure != value;
				// This and the other paired setters write to both clients so the value holds
				// whichever protocol becomes active.
				ftpClient.DeleteOnFailure = value; 
				httpClient.DeleteOnFailure = value;
				if (isChanged) OnPropertyChanged("DeleteOnFailure");
			}
			get
			{
				return base.DeleteOnFailure;
			}
		}

		/// <summary>
		/// Determines whether uploaded files are integrity checked
		/// by matching sizes with the remote file.
		/// </summary>
		[Category("FTP/FTPS")]
		[Description("Enable integrity checking for transfers in binary mode.")]
		[DefaultValue(false)]
		public bool IntegrityCheckTransfers 
		{
			set
			{
				bool isChanged = integrityCheckTransfers != value;
				integrityCheckTransfers = value;
				if (isChanged) OnPropertyChanged("IntegrityCheckTransfers");
			}
			get
			{
				return integrityCheckTransfers;
			}
		}

		/// <summary>
		/// Enables/disables MODE Z compression for transfers.
		/// </summary>
		[Category("Transfer")]
		[Description("Enable/disable MODE Z compression for transfers.")]
		[DefaultValue(false)]
		public virtual bool CompressionPreferred 
		{
			set
			{
				bool isChanged = compressionPreferred_ != value;
				compressionPreferred_ = value;
				// Turning compression off does not disable MODE Z on an open session. It only
				// stops PostLogin from enabling it at the next login.
				if (compressionPreferred_)
				{
					// When connected, the command is sent straight away. When not, PostLogin sends
					// it after the next login.
					if (isChanged && IsConnected)
					{
						try 
						{
							((ExFTPClient)ftpClient).EnableModeZCompression();
						}
						catch (Exception ex)
						{
							log.Warn("Failed to enable MODE Z compression: " + ex.Message);
						}
					}
				}
				
				if (isChanged) OnPropertyChanged("CompressionPreferred");
			}
			get
			{
				return compressionPreferred_;
			}
		}			
		
		/// <summary>
		/// The character encoding to use for data transfers in ASCII mode.
		/// </summary>
		[Category("FTP/FTPS/HTTP")]
		[Description("The character-encoding to use for data transfers in ASCII mode only.")]
		[DefaultValue(null)]
		public override Encoding DataEncoding 
		{
			get
			{
			    return base.DataEncoding;
			}
			set
			{
				bool isChanged = DataEncoding != value;
				ftpClient.DataEncoding = value;
				httpClient.DataEncoding = value;
				if (isChanged) OnPropertyChanged("DataEncoding");
			}
		}

		/// <summary>
		/// The size of the buffers used in writing to and reading
		/// from the data sockets.
		/// </summary>
		[Category("Transfer")]
		[Description("The size of the buffers used in writing to and reading from the data sockets.")]
		[DefaultValue(4096)]
		public override int TransferBufferSize
		{
			get
			{
				return base.TransferBufferSize;
			}
			set
			{
				bool isChanged = TransferBufferSize != value;
				ftpClient.TransferBufferSize = value; 
				httpClient.TransferBufferSize = value;
				if (isChanged) OnPropertyChanged("TransferBufferSize");			
			}
		}

		/// <summary>
		/// The number of bytes transferred between each notification
		/// of the BytesTransferred event.
		/// </summary>
		[Category("Transfer")]
		[Description("The number of bytes transferred between each notification of the BytesTransferred event.")]
		[DefaultValue(4096L)]
		public override long TransferNotifyInterval
		{
			get
			{
				return base.TransferNotifyInterval;
			}
			set
			{
				bool isChanged = TransferNotifyInterval != value;
				ftpClient.TransferNotifyInterval = value; 
				httpClient.TransferNotifyInterval = value;
				if (isChanged) OnPropertyChanged("TransferNotifyInterval");			
			}
		}

		/// <summary>
		/// Controls if BytesTransferred event is triggered during
		/// directory listings.
		/// </summary>
		[Category("Transfer")]
		[Description("Controls if BytesTransferred event is triggered during directory listings.")]
		[DefaultValue(false)]
		public override bool TransferNotifyListings
		{
			get
			{
				return base.TransferNotifyListings;
			}
			set
			{
				bool isChanged = TransferNotifyListings != value;
				ftpClient.TransferNotifyListings = value; 
				httpClient.TransferNotifyListings = value;
				if (isChanged) OnPropertyChanged("TransferNotifyListings");			
			}
		}

		/// <summary>
		/// Sets whether or not "sleeping" is enabled for FTP/FTPS transfers.
		/// </summary>
		[Category("FTP/FTPS")]		
		[Description("Determines whether or not \"sleeping\" is enabled during multiple FTP/FTPS data transfers.")]
		[DefaultValue(false)]
		public virtual bool MultiTransferSleepEnabled
		{
			get { return rops.SleepEnabled; }
			set
			{
				bool isChanged = MultiTransferSleepEnabled != value;
				// These multiple-transfer sleep settings live on rops and are not stored in this
				// class.
				rops.SleepEnabled = value;	
				if (isChanged) OnPropertyChanged("MultiTransferSleepEnabled");
			}
		}
		
		/// <summary>
		/// Sets the count before "sleeping" occurs during multiple FTP/FTPS data transfers.
		/// </summary>
		[Category("FTP/FTPS")]
		[Description("Number of transfers before \"sleeping\" during multiple FTP/FTPS data transfers.")]
		[DefaultValue(100)]
		public virtual int MultiTransferCountBeforeSleep
		{
			get { return rops.CountBeforeSleep; }
			set
			{
				bool isChanged = MultiTransferCountBeforeSleep != value;
				rops.CountBeforeSleep = value;		
				if (isChanged) OnPropertyChanged("MultiTransferCountBeforeSleep");
			}
		}

		/// <summary>
		/// Sets the time to spend "sleeping" for FTP/FTPS during transfers.
		/// </summary>
		[Category("FTP/FTPS")]		
		[Description("Number of seconds spent \"sleeping\" during multiple FTP/FTPS data transfers.")]
		[DefaultValue(60)]
		public virtual int MultiTransferSleepTime
		{
			get { return rops.SleepTime; }
			set
			{				
				bool isChanged = MultiTransferSleepTime != value;
				rops.SleepTime = value;
				if (isChanged) OnPropertyChanged("MultiTransferSleepTime");
			}
		}

		/// <summary>
		/// If DetectTransferMode is set, the component will attempt to determine the 
		/// transfer mode from the file extension whenever downloading/uploading multiple files.
		/// </summary>
		[Category("Transfer")]
		[Description("Determines whether the transfer mode in operations involving multiple files is automatically changed between ASCII and binary as appropriate.")]
		[DefaultValue(true)]
		public bool DetectTransferMode
		{
			get { return detectTransferMode; }
			set
			{
				bool isChanged = DetectTransferMode != value;
				detectTransferMode = value;
				if (isChanged) OnPropertyChanged("DetectTransferMode");			
			}
		}

        #endregion

        #region Proxy Related Properties

		/// <summary>
		/// Get/set the SOCKS firewall settings
		/// </summary>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Obsolete("Use ProxySettings")]
		public virtual SocksContext SocksProxySettings
		{
			get
			{
				return ExActiveClient.SocksContext;
			}
			set
			{
				ExActiveClient.SocksContext = value;
			}
		}
		
		/// <summary>
		/// Settings for HTTP and SOCKS proxies.
		/// </summary>
		[Category("Connection")]
		[DefaultValue(null)]
		[PropertyOrder(9)]
		[Description("Settings for HTTP and SOCKS proxies.")]
		public virtual EnterpriseDT.Net.Proxy.ProxySettings ProxySettings
		{
			get
			{
				return ExActiveClient.ProxySettings;
			}
			set
			{
				// ProxySettings is assumed non-null here, since the handler is attached to the
				// value right after it is set.
				bool isChanged = ProxySettings != value;
				ExActiveClient.ProxySettings = value;
				value.PropertyChangeHandler =  
					new PropertyChangedEventHandler(
					OnProxySettingsChanged);
				if (isChanged) OnPropertyChanged("ProxySettings");
			}
		}

		#endregion

		#region Connection Maintenance Properties

		/// <summary>
		/// If KeepAliveTransfer is set then the client will periodically contact the 
		/// server during large transfers so that the connection doesn't time out.
		/// </summary>
		[Category("Connection")]
		[PropertyOrder(11)]
		[Description("If KeepAliveTransfer is set then the client will periodically contact the server during large transfers so that the connection doesn't time out.")]
		[DefaultValue(false)]
		public bool KeepAliveTransfer
		{
			get { return keepConnectionAliveTransfer; }
			set
			{
				bool isChanged = KeepAliveTransfer != value;
				keepConnectionAliveTransfer = value;
				if (!keepConnectionAliveTransfer)
				{
					// A wake-up interval of 0 turns off keep-alive contact during transfers.
					ftpClient.ServerWakeupInterval = 0;
				} 
				else
				{
					// The period is copied when this is set, so a later change to
					// KeepAlivePeriodSecs does not reach ftpClient until this property is set
					// again.
					ftpClient.ServerWakeupInterval = KeepAlivePeriodSecs;
				}
				if (isChanged) OnPropertyChanged("KeepAliveTransfer");			
			}
		}

		/// <summary>
		/// If KeepAliveIdle is set then the client will periodically contact the server 
		/// in idle time so that the connection doesn't time out.
		/// </summary>
		[Category("Connection")]
		[PropertyOrder(10)]
		[Description("If KeepAliveIdle is set then the client will periodically contact the server in idle time so that the connection doesn't time out.")]
		[DefaultValue(true)]
		public bool KeepAliveIdle
		{
			get { return keepConnectionAliveIdle; }
			set
			{
				bool isChanged = KeepAliveIdle != value;
				// Setting true while disconnected only stores the flag, and OnConnected starts the
				// thread later. Setting false always signals any running thread to stop.
				if (value && IsConnected)
				{
					StartKeepAliveThread();
				}
				else
				{
					StopKeepAliveThread();
				}

				keepConnectionAliveIdle = value;
				if (isChanged) OnPropertyChanged("KeepAliveIdle");			
			}
		}

		/// <summary>
		/// KeepAlivePeriodSecs is the period (in seconds) at which the client 
		/// contacts the server so that the connection doesn't time out.
		/// </summary>
		[Category("Connection")]
		[PropertyOrder(12)]
		[Description("KeepAlivePeriodSecs is the period (in seconds) at which the client contacts the server so that the connection doesn't time out.")]
		[DefaultValue(30)]
		public int KeepAlivePeriodSecs
		{
			get { return keepAliveTime; }
			set
			{
				// Zero or negative values are rejected. Values from 1 to 9 are accepted with a
				// warning.
				if (value <= 0)
				{
					throw new System.ArgumentException("KeepAlivePeriodSecs must be greater that zero.");
				} 
				else if (value < KEEP_ALIVE_PERIOD_WARN)
				{
					log.Warn("Values of KeepAlivePeriodSecs less than " + KEEP_ALIVE_PERIOD_WARN + " seconds are not advised.");
				}

				bool isChanged = KeepAlivePeriodSecs != value;
				// The running keep-alive loop reads this field on each pass, so a new period
				// applies without a restart.
				keepAliveTime = value;
				if (isChanged) OnPropertyChanged("KeepAlivePeriodSecs");			
			}
		}		

		#endregion

		#region Default Synchronization Properties

		/// <summary>
		/// The default sync rules for use when none are specified
		/// </summary>
		[Category("Transfer")]
		[Description("Rules that are used during synchronization operations when no other rules are specified.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public FTPSyncRules DefaultSyncRules
		{
			get
			{
				return defaultSyncRules;
			}
		}

		#endregion

		#region File Transfer Retry Properties

		/// <summary>
		/// Number of retries to be made on a failed file download
		/// </summary>
		[Category("Transfer")]
		[Description("Number of times to retry a failing file-transfer before giving up.")]
		[DefaultValue(3)]
		public int RetryCount
		{
			set
			{
				bool isChanged = retryCount != Math.Max(0, value);
				// Negative counts are stored as 0, which turns retrying off.
				retryCount = Math.Max(0, value);
				if (isChanged) OnPropertyChanged("RetryCount");
			}
			get
			{
				return retryCount;
			}
		}
		
		[Category("Transfer")]
		[Description("Milliseconds to wait for before retrying a failing file-transfer (if RetryCount>0).")]
		[DefaultValue(5000)]
		public int RetryDelay
		{
			set
			{
				bool isChanged = retryDelay != Math.Max(0, value);
				// Negative delays are stored as 0, so retries follow one another without waiting.
				retryDelay = Math.Max(0, value);
				if (isChanged) OnPropertyChanged("RetryDelay");
			}
			get
			{
				return retryDelay;
			}
		}

		#endregion

		#region Bandwidth Throttling Properties

		/// <summary>
		/// Controls maximum transfer rate in bytes/sec.
		/// </summary>
		[Category("Transfer")]
		[Description("Controls maximum transfer rate in bytes/sec.")]
		[DefaultValue(-1)]
		public virtual int MaxTransferRate
		{
			get
			{
				return ExActiveClient.MaxTransferRate;
			}
			set
			{
				log.Debug("Setting transfer limit of {0} bytes/sec", value);
				// A value of -1 is the declared default for this setting.
				bool isChanged = ExActiveClient.MaxTransferRate != value;
				ExActiveClient.MaxTransferRate = value;
				if (isChanged) OnPropertyChanged("MaxTransferRate");
			}
		}		

		#endregion

		#region License Properties

		/// <summary>
		/// License owner.
		/// </summary>
		[Category("Licensing")]
		[Description("License owner.")]
		[DefaultValue(null)]
		public override string LicenseOwner
		{
			set 
			{ 
				bool isChanged = LicenseOwner != value;
				owner = value;
				if (isChanged) OnPropertyChanged("LicenseOwner");
			}
			get 
			{
				return owner;
			}
		}

		/// <summary>
		/// License key.
		/// </summary>
		[Category("Licensing")]
		[Description("License key.")]
		[DefaultValue(null)]
		public override string LicenseKey
		{
			set 
			{ 
				bool isChanged = LicenseKey != value;
				key = value;
				if (isChanged) OnPropertyChanged("LicenseKey");
			}
			get 
			{
				return key;
			}
		}
		#endregion

		#region Security Properties

		/// <summary>
		/// Returns true iff this is a secure connection i.e. an implicit
		/// SSL connection or an explicit SSL connection with the control
		/// channel switched to Protection of True.
		/// </summary>
		internal virtual bool IsControlChannelSecure
		{
			get
			{
				// This always returns false at this level.
				return false;
			}
		}
        #endregion

		#region Events

		/// <summary>
		/// Occurs when the component encounters an error.
		/// </summary>
		[Category("Connection")]
		[Description("Occurs when the component encounters an error.")]
		public virtual event FTPErrorEventHandler Error
		{
			add
			{
				// Locking on the instance keeps a subscribe and an unsubscribe on two threads from
				// losing each other's change to the delegate.
				lock (this)
				{
					errorHandler += value;
				}
			}
			
			remove
			{
				lock (this)
				{
					errorHandler -= value;
				}
			}
		}
		
		/// <summary>
		/// Occurs when synchronizing begins.
		/// </summary>
		[Category("Transfer")]
		[Description("Triggered before synchronization actions are begun.")]
		public event FTPSyncEventHandler Synchronizing
		{
			add 
			{
				lock (this) 
				{
					synchronizingHandler += value;
				}
			}
			
			remove 
			{
				lock (this) 
				{
					synchronizingHandler -= value;
				}
			}
		}
		
		/// <summary>
		/// Occurs when synchronizing has completed.
		/// </summary>
		[Category("Transfer")]
		[Description("Triggered when synchronization actions have been completed.")]
		public event FTPSyncEventHandler Synchronized
		{
			add 
			{
				lock (this) 
				{
					synchronizedHandler += value;
				}
			}
			
			remove 
			{
				lock (this) 
				{
					synchronizedHandler -= value;
				}
			}
		}
		
		
		/// <summary>
		/// Occurs when a file is about to be synchronized.
		/// </summary>
		[Category("Transfer")]
		[Description("Triggered when a decision is being made on how to synchronize a particular file (i.e. transfer, delete or skip).")]
		public event FTPSyncFileEventHandler SynchronizingFile
		{
			add 
			{
				lock (this) 
				{
					synchronizingFileHandler += value;
				}
			}
			
			remove 
			{
				lock (this) 
				{
					synchronizingFileHandler -= value;
				}
			}
		}

		/// <summary>
		/// Occurs when properties are loaded from a file.
		/// </summary>
		[Category("Property Changed")]
		[Description("Occurs when properties are loaded from a file.")]
		public virtual event FTPLoadSaveEventHandler PropertiesLoaded
		{
			add 
			{
				lock (this) 
				{
					propertiesLoadedHandler += value;
				}
			}
			
			remove 
			{
				lock (this) 
				{
					propertiesLoadedHandler -= value;
				}
			}
		}
		
		/// <summary>
		/// Occurs when properties are saved to a file.
		/// </summary>
		[Category("Property Changed")]
		[Description("Occurs when properties are saved to a file.")]
		public virtual event FTPLoadSaveEventHandler PropertiesSaved
		{
			add 
			{
				lock (this) 
				{
					propertiesSavedHandler += value;
				}
			}
			
			remove 
			{
				lock (this) 
				{
					propertiesSavedHandler -= value;
				}
			}
		}
		#endregion
		#region Event delegates
		
		/// <summary>
		/// Raises the PropertiesLoaded event.
		/// </summary>
		protected internal void RaisePropertiesLoaded(FTPLoadSaveEventArgs e)
		{
			// Every Raise method checks areEventsEnabled first, so disabling events silences these
			// events as well.
			if (areEventsEnabled && propertiesLoadedHandler != null)
			{
				propertiesLoadedHandler(this, e);
			}
		}
		
		/// <summary>
		/// Raises the PropertiesSaved event.
		/// </summary>
		protected internal void RaisePropertiesSaved(FTPLoadSaveEventArgs e)
		{
			if (areEventsEnabled && propertiesSavedHandler != null)
			{
				propertiesSavedHandler(this, e);
			}
		}
		
		/// <summary>
		/// Event raised when a Synchronize operation has completed.
		/// </summary>
		protected internal void RaiseSynchronized(FTPSyncEventArgs e)
		{
			if (areEventsEnabled && synchronizedHandler != null)
			{
				synchronizedHandler(this, e);
			}
		}
		
		/// <summary>
		/// Event raised when a Synchronize operation is commenced.
		/// </summary>
		protected internal void RaiseSynchronizing(FTPSyncEventArgs e)
		{
			if (areEventsEnabled && synchronizingHandler != null)
			{
				synchronizingHandler(this, e);
			}
		}
		
		/// <summary>
		/// Event raised when a file is about to be synchronized.
		/// </summary>
		protected internal void RaiseSynchronizingFile(FTPSyncFileEventArgs e) 
		{
			if (areEventsEnabled && synchronizingFileHandler != null)
			{
				synchronizingFileHandler(this, e);
			}
		}
		#endregion
		#endregion
        
		#endregion
        #region Class variables
        /// <summary>Synchronizer.</summary>
        private FTPSynchronizer synchronizer;
        /// <summary>Holds the connection recursive operations class.</summary>
        private ConnRecursiveOperations rops;

        /// <summary>
        /// Delegate for the Error event.
        /// </summary>
        /// <exclude />
        private FTPErrorEventHandler errorHandler;

        /// <summary>
        /// Delegates for the Synchronizing and Synchronized events.
        /// </summary>
        /// <exclude />
        private FTPSyncEventHandler synchronizingHandler, synchronizedHandler;

        /// <summary>
        /// Delegate for the SynchronizingFile event.
        /// </summary>
        /// <exclude />
        private FTPSyncFileEventHandler synchronizingFileHandler;

        /// <summary>
        /// Delegates for the PropertiesLoaded and PropertiesSaved events.
        /// </summary>
        /// <exclude />
        private FTPLoadSaveEventHandler propertiesLoadedHandler, propertiesSavedHandler;

        /// <summary>
        /// Licensing details
        /// </summary>
        /// <exclude />
        internal LicenseProperties licenseProps;
        #endregion
        

        /// <summary>
        /// List of simple xml serializable properties
        /// </summary>
        private static ArrayList simpleXmlProperties = 
            new ArrayList();

        /// <summary>
        /// Sets the license owner and key.
        /// </summary>
        /// <param name="owner">License owner.</param>
        /// <param name="key">License key.</param>
        public virtual void Unlock(string owner, string key)
        {
            // Only the values are stored. Nothing is checked until Connect calls CheckLicense.
            this.owner = owner;
            this.key = key;
        }

        /// <summary>
        /// Invokes a license check
        /// </summary>
        internal virtual void CheckLicense()
        {        
            // A new LicenseProperties is built on every check, so changes to the owner or key take
            // effect at the next Connect.
            licenseProps = new LicenseProperties(owner, key);
            licenseProps.CheckLicense("ExFTPConnection",
                EdtProduct.ZalvoTroPro, 
                EdtProduct.ZalvoTroExpress,
				EdtProduct.ZalvoTroCompact);
        }

        
        /// <summary>
        /// Static constructor.
        /// <p>Adds simple properties to static list while we
        /// are inside an ExFTPConnection class.
        /// </p>
        /// </summary>
        static ExFTPConnection()
        {
            // This list names the simple properties, kept in the order added, and the static
            // constructor fills it before any instance is created.
            simpleXmlProperties.Add("Name");
            simpleXmlProperties.Add("Protocol");
            simpleXmlProperties.Add("AutoLogin");
            simpleXmlProperties.Add("AutoPassiveIPSubstitution");
            simpleXmlProperties.Add("CloseStreamsAfterTransfer");
            simpleXmlProperties.Add("CompressionPreferred");
            simpleXmlProperties.Add("ConnectMode");
            simpleXmlProperties.Add("DeleteOnFailure");
            simpleXmlProperties.Add("DetectTransferMode");
            simpleXmlProperties.Add("IntegrityCheckTransfers");
            simpleXmlProperties.Add("KeepAliveIdle");
            simpleXmlProperties.Add("KeepAlivePeriodSecs");
            simpleXmlProperties.Add("KeepAliveTransfer");
            simpleXmlProperties.Add("LocalDirectory");
            simpleXmlProperties.Add("MaxTransferRate");
            simpleXmlProperties.Add("MultiTransferCountBeforeSleep");
            simpleXmlProperties.Add("MultiTransferSleepEnabled");
            simpleXmlProperties.Add("MultiTransferSleepTime");
            // Password is on this list, so it is stored with the other properties.
            simpleXmlProperties.Add("Password");
            simpleXmlProperties.Add("AccountInfo");
            simpleXmlProperties.Add("SynchronizePassiveConnections");
            simpleXmlProperties.Add("PublicIPAddress");
            simpleXmlProperties.Add("ServerAddress");
            simpleXmlProperties.Add("ServerDirectory");
            simpleXmlProperties.Add("ServerPort");
            simpleXmlProperties.Add("ShowHiddenFiles");
            simpleXmlProperties.Add("StrictReturnCodes");
            simpleXmlProperties.Add("TimeDifference");
            simpleXmlProperties.Add("Timeout");
            simpleXmlProperties.Add("TransferBufferSize");
            simpleXmlProperties.Add("TransferNotifyInterval");
            simpleXmlProperties.Add("TransferNotifyListings");
            simpleXmlProperties.Add("TransferType");
            simpleXmlProperties.Add("UseGuiThreadIfAvailable");
            simpleXmlProperties.Add("UserName");
            simpleXmlProperties.Add("Version");
        }

        
    }
}
