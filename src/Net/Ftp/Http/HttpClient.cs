using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EnterpriseDT.Net.Proxy;
using EnterpriseDT.Net.Proxy.Http;
using EnterpriseDT.Util.License;
using EnterpriseDT.Util.Socks;

namespace EnterpriseDT.Net.Ftp.Http
{
	/// <summary>
	/// Downloads files by HTTP GET, directly or through a proxy. What HTTP cannot do throws
	/// FTPException.
	/// </summary>
	public class HttpClient : IExFileTransferClient
	{
		/// <summary>
		/// Milliseconds, used for both send and receive on the socket.
		/// </summary>
		private const int TIMEOUT = 60000;

		private string remoteHost;

		private int controlPort = 80;

		private bool connected;

		private FTPTransferType transferType = FTPTransferType.BINARY;

		private bool deleteOnFailure = true;

		private Encoding dataEncoding;

		private int transferBufferSize = 4096;

		private long transferNotifyInterval = 4096;

		private bool transferNotifyListings;

		private ProxySettings proxySettings = new ProxySettings();

		private SocksContext socksContext;

		private int maxTransferRate = -1;

		private volatile bool cancelled;

		/// <summary>
		/// Holds a null owner and key until Unlock; Connect and Get refuse until a key is accepted.
		/// </summary>
		private LicenseProperties license = new LicenseProperties(null, null);

		/// <summary>Raised as a download goes on.</summary>
		public event BytesTransferredHandler BytesTransferred;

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
			get { return connected; }
		}

		public FTPTransferType TransferType
		{
			get { return transferType; }
			set { transferType = value; }
		}

		public bool DeleteOnFailure
		{
			get { return deleteOnFailure; }
			set { deleteOnFailure = value; }
		}

		public Encoding DataEncoding
		{
			get { return dataEncoding; }
			set { dataEncoding = value; }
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

		public ProxySettings ProxySettings
		{
			get { return proxySettings; }
			// Null is replaced, so the ProxyType read in Get never meets null.
			set { proxySettings = value != null ? value : new ProxySettings(); }
		}

		public SocksContext SocksContext
		{
			get { return socksContext; }
			set { socksContext = value; }
		}

		public int MaxTransferRate
		{
			get { return maxTransferRate; }
			set { maxTransferRate = value; }
		}

		/// <summary>HTTP has no session: this checks the licence and marks the client connected.</summary>
		public void Connect()
		{
			// The licence is checked before the flag is set, so a refusal leaves IsConnected
			// false.
			license.CheckAnyProduct("HttpClient");
			connected = true;
		}

		public void Quit()
		{
			connected = false;
		}

		/// <summary>Keeps the licence owner and key; Connect and Get refuse until they are accepted.</summary>
		public void Unlock(string owner, string key)
		{
			license = new LicenseProperties(owner, key);
		}

		/// <summary>Downloads the file by GET; anything but 200 throws FTPException with the status.</summary>
		public void Get(string localPath, string remoteFile)
		{
			// Get checks the licence itself and does not require Connect.
			license.CheckAnyProduct("HttpClient");
			cancelled = false;
			bool done = false;
			// A new IPv4 TCP socket is used for each download.
			BaseSocket sock = new StandardSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				sock.Timeout = TIMEOUT;
				// SocksContext takes precedence over ProxySettings. With neither, the client
				// connects directly.
				ProxyConnector proxy = socksContext != null ? ProxyConnectorFactory.CreateProxyConnector(socksContext)
					: proxySettings.ProxyType != ProxyType.NoProxy ? ProxyConnectorFactory.CreateProxyConnector(proxySettings)
					: null;
				if (proxy == null)
				{
					sock.Connect(new IPEndPoint(HostNameResolver.GetAddress(remoteHost), controlPort));
				}
				else
				{
					// TCP goes to the proxy first; the connector then asks the proxy for
					// remoteHost:controlPort.
					sock.Connect(socksContext != null ? new IPEndPoint(socksContext.ProxyAddress, socksContext.ProxyPort)
						: new IPEndPoint(HostNameResolver.GetAddress(proxySettings.ProxyAddress), proxySettings.ProxyPort));
					proxy.Connect(sock, remoteHost, controlPort);
				}
				HttpRequest request = new HttpRequest();
				// HTTP/1.0 has the server close the connection after the body, so Copy reads until
				// the stream ends.
				request.SetHeaderBegin("GET " + UrlPath(remoteFile) + " HTTP/1.0");
				request.SetHeaderField("Host", remoteHost + ":" + controlPort);
				Stream stream = sock.GetStream();
				byte[] bytes = Encoding.ASCII.GetBytes(request.ToString());
				stream.Write(bytes, 0, bytes.Length);
				HttpHeader response = HttpHeader.Read(stream);
				if (response.StatusCode != 200)
					throw new FTPException("HTTP request failed: " + response.Begin, response.StatusCode.ToString());
				// The local file is opened only after a 200 status.
				using (FileStream file = new FileStream(localPath, FileMode.Create))
				{
					Copy(stream, file, remoteFile);
				}
				done = true;
			}
			finally
			{
				// The socket is closed on every path, before any partial file is removed.
				sock.Close();
				if (!done && deleteOnFailure && File.Exists(localPath)) File.Delete(localPath);
			}
		}

		private static string UrlPath(string remoteFile)
		{
			// Each segment is percent-escaped and the "/" separators are kept: "a b/c" gives
			// "/a%20b/c".
			string[] parts = remoteFile.TrimStart('/').Split('/');
			for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
			return "/" + String.Join("/", parts);
		}

		private void Copy(Stream input, Stream output, string remoteFile)
		{
			byte[] buf = new byte[transferBufferSize];
			DateTime start = DateTime.Now;
			long count = 0, notified = 0;
			int n;
			while (!cancelled && (n = input.Read(buf, 0, buf.Length)) > 0)
			{
				output.Write(buf, 0, n);
				count += n;
				if (BytesTransferred != null && count - notified >= transferNotifyInterval)
				{
					notified = count;
					BytesTransferred(this, new BytesTransferredEventArgs(remoteFile, count));
				}
				ExFTPClient.Sleep(maxTransferRate, count, start);
			}
			// The partial file is removed by Get's finally block when DeleteOnFailure is set.
			if (cancelled) throw new FTPTransferCancelledException("Transfer cancelled");
			if (BytesTransferred != null && count != notified)
				BytesTransferred(this, new BytesTransferredEventArgs(remoteFile, count));
		}

		public void CancelTransfer()
		{
			cancelled = true;
		}

		/// <summary>HTTP downloads always start again from the beginning.</summary>
		public void Resume()
		{
		}

		/// <summary>
		/// The exception is returned, not thrown, so each caller throws it with its own operation
		/// name.
		/// </summary>
		private static FTPException NotSupported(string operation)
		{
			return new FTPException(operation + " is not supported by HTTP");
		}

		public string Pwd() { throw NotSupported("Pwd"); }

		public void ChDir(string dir) { throw NotSupported("ChDir"); }

		public void CdUp() { throw NotSupported("CdUp"); }

		public string[] Dir() { throw NotSupported("Dir"); }

		public FTPFile[] DirDetails(string dirname) { throw NotSupported("DirDetails"); }

		public void MkDir(string dir) { throw NotSupported("MkDir"); }

		public void RmDir(string dir) { throw NotSupported("RmDir"); }

		public void Delete(string remoteFile) { throw NotSupported("Delete"); }

		public void Put(string localPath, string remoteFile) { throw NotSupported("Put"); }

		public void Put(string localPath, string remoteFile, bool append) { throw NotSupported("Put"); }

		public long Size(string remoteFile) { throw NotSupported("Size"); }

		public uint GetRemoteCRC(string remoteFile) { throw NotSupported("GetRemoteCRC"); }

		public uint GetLocalCRC(string localPath) { throw NotSupported("GetLocalCRC"); }
	}
}
