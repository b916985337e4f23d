using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// FTP client: the commands, and transfers over passive or active data connections.
	/// </summary>
	public abstract class FTPClient : IFileTransferClient
	{
		private Logger log = Logger.GetLogger("FTPClient");

		/// <summary>The control connection, while connected.</summary>
		internal FTPControlSocket control;

		private string remoteHost;

		private int controlPort = 21;

		/// <summary>
		/// Milliseconds (60000 is 60 s), handed to the control socket when it is created.
		/// </summary>
		private int timeout = 60000;

		private Encoding controlEncoding;

		private Encoding dataEncoding;

		private FTPConnectMode connectMode = FTPConnectMode.PASV;

		private FTPTransferType transferType = FTPTransferType.BINARY;

		private bool deleteOnFailure = true;

		private int transferBufferSize = 4096;

		/// <summary>
		/// The number of bytes that must pass between BytesTransferred events; see Copy.
		/// </summary>
		private long transferNotifyInterval = 4096;

		private bool transferNotifyListings = false;

		private int serverWakeupInterval = 0;

		private DateTime lastControlActivity;

		/// <summary>
		/// The count of NOOPs written during a transfer whose replies have not been read yet.
		/// ValidateTransfer reads them and brings the count back to 0.
		/// </summary>
		private int pendingNoops;

		private bool resume;

		/// <summary>
		/// Volatile because CancelTransfer may run on another thread while Copy's loop reads this
		/// flag.
		/// </summary>
		private volatile bool cancelled;

		/// <summary>Raised for each reply read.</summary>
		public event FTPMessageHandler ReplyReceived;

		/// <summary>Raised as a transfer goes on.</summary>
		public event BytesTransferredHandler BytesTransferred;

		/// <summary>Creates the control connection.</summary>
		internal abstract FTPControlSocket CreateControlSocket(string remoteHost, int controlPort, int timeout, Encoding encoding);

		/// <summary>Wraps a data stream, e.g. for compression.</summary>
		internal virtual Stream WrapDataStream(Stream stream, bool write)
		{
			return stream;
		}

		/// <summary>Called after each block of a transfer with the bytes and time so far.</summary>
		internal virtual void Throttle(long bytes, DateTime start)
		{
		}

		#region Properties

		public string RemoteHost
		{
			get { return remoteHost; }
			set { remoteHost = value; }
		}

		public int ControlPort
		{
			get { return controlPort; }
			set { controlPort = value; }
		}

		public bool IsConnected
		{
			get { return control != null && control.IsConnected; }
		}

		/// <summary>Encoding of commands and replies.</summary>
		public Encoding ControlEncoding
		{
			get { return controlEncoding; }
			set { controlEncoding = value; }
		}

		public Encoding DataEncoding
		{
			get { return dataEncoding; }
			set { dataEncoding = value; }
		}

		/// <summary>PASV or active data connections.</summary>
		public FTPConnectMode ConnectMode
		{
			get { return connectMode; }
			set { connectMode = value; }
		}

		/// <summary>ASCII or binary; sends TYPE when connected.</summary>
		public FTPTransferType TransferType
		{
			get { return transferType; }
			set
			{
				// TYPE is sent before the field changes, so a rejected TYPE leaves TransferType as
				// it was.
				if (IsConnected)
					ValidateReply(SendCommand(value == FTPTransferType.ASCII ? "TYPE A" : "TYPE I"), "200");
				transferType = value;
			}
		}

		public bool DeleteOnFailure
		{
			get { return deleteOnFailure; }
			set { deleteOnFailure = value; }
		}

		public int TransferBufferSize
		{
			get { return transferBufferSize; }
			set { transferBufferSize = value; }
		}

		public long TransferNotifyInterval
		{
			get { return transferNotifyInterval; }
			set { transferNotifyInterval = value; }
		}

		public bool TransferNotifyListings
		{
			get { return transferNotifyListings; }
			set { transferNotifyListings = value; }
		}

		/// <summary>
		/// Seconds without control traffic after which a transfer sends NOOP; 0 for never.
		/// </summary>
		public int ServerWakeupInterval
		{
			get { return serverWakeupInterval; }
			set { serverWakeupInterval = value; }
		}

		#endregion

		#region Commands

		/// <summary>Connects and reads the greeting.</summary>
		public virtual void Connect()
		{
			control = CreateControlSocket(remoteHost, controlPort, timeout, controlEncoding);
			// A new control connection has no NOOP replies outstanding.
			pendingNoops = 0;
		}

		/// <summary>Logs in with USER and PASS.</summary>
		public void Login(string user, string password)
		{
			// A 230 means no password is needed, so PASS is sent only after a 331.
			FTPReply reply = ValidateReply(SendCommand("USER " + user), new string[] { "230", "331" });
			if (reply.ReplyCode == "331")
				ValidateReply(SendCommand("PASS " + password), new string[] { "230", "202" });
		}

		/// <summary>Sends a command and reads its reply.</summary>
		public FTPReply SendCommand(string command)
		{
			if (control == null) throw new FTPException("Not connected");
			// Marks control traffic so that WakeUpServer measures quiet time from the last
			// command.
			lastControlActivity = DateTime.Now;
			return Received(control.SendCommand(command));
		}

		private FTPReply ReadReply()
		{
			return Received(control.ReadReply());
		}

		private FTPReply Received(FTPReply reply)
		{
			if (ReplyReceived != null)
				ReplyReceived(this, new FTPMessageEventArgs(String.Join("\n", reply.ReplyData)));
			return reply;
		}

		/// <summary>Throws FTPException unless the reply has the expected code.</summary>
		public FTPReply ValidateReply(FTPReply reply, string expectedReplyCode)
		{
			return ValidateReply(reply, new string[] { expectedReplyCode });
		}

		/// <summary>Throws FTPException unless the reply has one of the expected codes.</summary>
		public FTPReply ValidateReply(FTPReply reply, string[] expectedReplyCodes)
		{
			if (Array.IndexOf(expectedReplyCodes, reply.ReplyCode) < 0) throw new FTPException(reply);
			return reply;
		}

		/// <summary>The "h1,h2,h3,h4,p1,p2" of a 227 reply, or null.</summary>
		public string GetPASVAddress(string replyText)
		{
			// Takes the first run of six comma-separated numbers of 1–3 digits; parentheses are
			// optional. "(127,0,0,1,117)" has only five numbers, so it gives null.
			Match m = Regex.Match(replyText, @"\d{1,3}(,\d{1,3}){5}");
			return m.Success ? m.Value : null;
		}

		/// <summary>
		/// Reads a transfer's closing reply, and those of the NOOPs sent during it.
		/// </summary>
		public void ValidateTransfer()
		{
			// The first reply read may belong to a NOOP. Each 200 is replaced by the next reply,
			// so the first reply that isn't 200 is taken as the transfer's result, and every
			// outstanding NOOP reply is consumed.
			FTPReply reply = ReadReply();
			for (; pendingNoops > 0; pendingNoops--)
			{
				FTPReply next = ReadReply();
				if (reply.ReplyCode == "200") reply = next;
			}
			ValidateReply(reply, new string[] { "225", "226", "250" });
		}

		public void Quit()
		{
			if (control == null) return;
			try
			{
				// QUIT is sent only on a live connection. The finally block closes the socket even
				// when QUIT fails or is refused.
				if (control.IsConnected) ValidateReply(SendCommand("QUIT"), new string[] { "221", "226" });
			}
			finally
			{
				control.Close();
			}
		}

		public string Pwd()
		{
			FTPReply reply = ValidateReply(SendCommand("PWD"), "257");
			string text = reply.ReplyText;
			int start = text.IndexOf('"');
			int end = text.LastIndexOf('"');
			// When the reply has no quoted path, the whole reply text is returned.
			if (start < 0 || end <= start) return text;
			// Doubled quotes inside the path are undone: "/a""b" becomes /a"b.
			return text.Substring(start + 1, end - start - 1).Replace("\"\"", "\"");
		}

		public void ChDir(string dir)
		{
			ValidateReply(SendCommand("CWD " + dir), new string[] { "200", "250" });
		}

		public void CdUp()
		{
			ValidateReply(SendCommand("CDUP"), new string[] { "200", "250" });
		}

		public void MkDir(string dir)
		{
			ValidateReply(SendCommand("MKD " + dir), new string[] { "200", "250", "257" });
		}

		public void RmDir(string dir)
		{
			ValidateReply(SendCommand("RMD " + dir), new string[] { "200", "250" });
		}

		public void Delete(string remoteFile)
		{
			ValidateReply(SendCommand("DELE " + remoteFile), new string[] { "200", "250" });
		}

		public long Size(string remoteFile)
		{
			FTPReply reply = ValidateReply(SendCommand("SIZE " + remoteFile), "213");
			long size;
			// Anything but a whole number after trimming throws MalformedReplyException.
			if (!long.TryParse(reply.ReplyText.Trim(), out size))
				throw new MalformedReplyException("Malformed SIZE reply: " + reply.ReplyText);
			return size;
		}

		public void Resume()
		{
			// Applies to the next Get or Put only; both clear it.
			resume = true;
		}

		public void CancelTransfer()
		{
			cancelled = true;
		}

		#endregion

		#region Listings

		public string[] Dir()
		{
			try
			{
				return Listing("NLST").ToArray();
			}
			catch (FTPException ex) when (ex.ReplyCode == "450" || ex.ReplyCode == "550")
			{
				// no files
				return new string[0];
			}
		}

		public FTPFile[] DirDetails(string dirname)
		{
			List<FTPFile> files = new List<FTPFile>();
			foreach (string line in Listing(String.IsNullOrEmpty(dirname) ? "LIST" : "LIST " + dirname))
			{
				FTPFile f = FTPFile.Parse(line);
				// Parse returns null for lines that are not entries, such as "total 8"; those
				// lines are dropped.
				if (f != null) files.Add(f);
			}
			return files.ToArray();
		}

		private List<string> Listing(string command)
		{
			MemoryStream data = new MemoryStream();
			// The listing flag turns off ASCII conversion and, unless TransferNotifyListings is
			// set, progress events.
			Transfer(command, data, false, "", true, 0);
			// The listing is decoded with the control encoding, or UTF-8 when none is set.
			Encoding enc = controlEncoding != null ? controlEncoding : Encoding.UTF8;
			List<string> lines = new List<string>();
			foreach (string line in enc.GetString(data.ToArray()).Split('\n'))
			{
				// CR is stripped from each line and blank lines are dropped.
				if (line.TrimEnd('\r').Length > 0) lines.Add(line.TrimEnd('\r'));
			}
			return lines;
		}

		#endregion

		#region Transfers

		public void Get(string localPath, string remoteFile)
		{
			long offset = 0;
			// A resumed download starts at the local file's length. FileMode.Append then adds the
			// rest after the existing bytes.
			if (resume && File.Exists(localPath)) offset = new FileInfo(localPath).Length;
			// Cleared before the transfer, so a failure does not carry resume over to the next
			// call.
			resume = false;
			bool done = false;
			try
			{
				using (FileStream file = new FileStream(localPath, offset > 0 ? FileMode.Append : FileMode.Create))
				{
					Transfer("RETR " + remoteFile, file, false, remoteFile, false, offset);
				}
				done = true;
			}
			finally
			{
				// done is set only after the file is disposed. On failure the whole local file is
				// removed, including any bytes it held before a resumed download.
				if (!done && deleteOnFailure && File.Exists(localPath)) File.Delete(localPath);
			}
		}

		public void Put(string localPath, string remoteFile)
		{
			Put(localPath, remoteFile, false);
		}

		public void Put(string localPath, string remoteFile, bool append)
		{
			long offset = 0;
			if (resume)
			{
				resume = false;
				try
				{
					// An FTPException here, for example when the server has no such file, leaves
					// the offset at 0.
					offset = Size(remoteFile);
				}
				catch (FTPException)
				{
					// no remote file: start from the beginning
				}
			}
			using (FileStream file = File.OpenRead(localPath))
			{
				file.Seek(offset, SeekOrigin.Begin);
				// With an offset, the local file is read from that offset and sent with APPE, so
				// the server adds the remainder to the end of its file. No REST is sent.
				Transfer((append || offset > 0 ? "APPE " : "STOR ") + remoteFile, file, true, remoteFile, false, 0);
			}
		}

		/// <summary>Opens a passive or active data connection.</summary>
		private FTPDataSocket OpenDataSocket()
		{
			if (connectMode == FTPConnectMode.ACTIVE) return control.NewActiveDataSocket(0);
			FTPReply reply = ValidateReply(SendCommand("PASV"), "227");
			string address = GetPASVAddress(reply.ReplyText);
			if (address == null) throw new MalformedReplyException("Malformed PASV reply: " + reply.ReplyText);
			string[] parts = address.Split(',');
			// The port is p1*256+p2: "117,48" gives 117*256+48 = 30000.
			return control.NewPassiveDataSocket(String.Join(".", parts, 0, 4),
				int.Parse(parts[4]) * 256 + int.Parse(parts[5]));
		}

		/// <summary>
		/// Runs a transfer command and copies its data between the local stream and the data
		/// connection. On failure the server's reply is still read, so the next command gets its own.
		/// </summary>
		private void Transfer(string command, Stream local, bool upload, string remoteFile, bool listing, long restart)
		{
			cancelled = false;
			// The data socket is set up before REST and the command. If either is refused, its
			// reply has already been read, so only the socket needs closing.
			FTPDataSocket data = OpenDataSocket();
			try
			{
				if (restart > 0) ValidateReply(SendCommand("REST " + restart), "350");
				ValidateReply(SendCommand(command), new string[] { "125", "150" });
			}
			catch
			{
				data.Close();
				throw;
			}
			try
			{
				Stream stream = WrapDataStream(data.DataStream, upload);
				using (stream)
				{
					// Listings are copied byte for byte whatever the transfer type.
					bool ascii = transferType == FTPTransferType.ASCII && !listing;
					Copy(upload ? local : stream, upload ? stream : local, upload, ascii, remoteFile,
						listing && !transferNotifyListings);
				}
			}
			catch (Exception)
			{
				// Closing the data connection lets the server finish and send its closing reply.
				// Reading that reply keeps the next command's reply in step. Any error while
				// reading it is only logged, and the original exception is rethrown.
				data.Close();
				try
				{
					ValidateTransfer();
				}
				catch (Exception ex)
				{
					log.Debug("After failed transfer: " + ex.Message);
				}
				throw;
			}
			// The server sends its closing reply only once the data connection ends, which matters
			// for uploads, so the socket is closed before the reply is read.
			data.Close();
			ValidateTransfer();
		}

		/// <summary>Copies the data, converting line endings for ASCII and raising BytesTransferred.</summary>
		private void Copy(Stream input, Stream output, bool upload, bool ascii, string remoteFile, bool quiet)
		{
			byte[] buf = new byte[transferBufferSize];
			MemoryStream converted = new MemoryStream();
			DateTime start = DateTime.Now;
			long count = 0, notified = 0;
			// Carried across reads, so a CRLF split between two buffers is still handled as one
			// line end.
			bool lastWasCR = false;
			int n;
			while (!cancelled && (n = input.Read(buf, 0, buf.Length)) > 0)
			{
				if (ascii)
				{
					// upload: LF becomes CRLF; download: CRLF becomes LF
					converted.SetLength(0);
					for (int i = 0; i < n; i++)
					{
						byte b = buf[i];
						// Upload: "a\nb" becomes "a\r\nb", while an existing "\r\n" passes through
						// unchanged. Download: "\r\n" becomes "\n". A CR is held back and written
						// out only when the next byte is not LF.
						if (upload && b == '\n' && !lastWasCR) converted.WriteByte((byte)'\r');
						if (!upload && lastWasCR && b != '\n') converted.WriteByte((byte)'\r');
						if (upload || b != '\r') converted.WriteByte(b);
						lastWasCR = b == '\r';
					}
					// GetBuffer avoids a copy; Length bounds the part that is valid.
					output.Write(converted.GetBuffer(), 0, (int)converted.Length);
				}
				else
				{
					output.Write(buf, 0, n);
				}
				count += n;
				// An event fires once at least TransferNotifyInterval bytes have passed since the
				// last one. With 4096 for both the interval and the buffer, a full read triggers
				// an event.
				if (!quiet && BytesTransferred != null && count - notified >= transferNotifyInterval)
				{
					notified = count;
					BytesTransferred(this, new BytesTransferredEventArgs(remoteFile, count));
				}
				Throttle(count, start);
				WakeUpServer();
			}
			// Cancellation is seen only between blocks. Get's finally block then handles the
			// partial file.
			if (cancelled) throw new FTPTransferCancelledException("Transfer cancelled");
			// A CR held back at the very end of the data is written out here.
			if (ascii && !upload && lastWasCR) output.WriteByte((byte)'\r');
			// A final event is raised unless the last count was already reported.
			if (!quiet && BytesTransferred != null && count != notified)
				BytesTransferred(this, new BytesTransferredEventArgs(remoteFile, count));
		}

		/// <summary>Sends NOOP when the control connection has been quiet for ServerWakeupInterval.</summary>
		private void WakeUpServer()
		{
			// NOOP is written without reading its reply, which could otherwise be mixed up with
			// the transfer's reply. ValidateTransfer reads it later.
			if (serverWakeupInterval > 0 && (DateTime.Now - lastControlActivity).TotalSeconds >= serverWakeupInterval)
			{
				log.Debug("Sending NOOP during transfer");
				control.WriteCommand("NOOP");
				pendingNoops++;
				lastControlActivity = DateTime.Now;
			}
		}

		#endregion
	}
}
