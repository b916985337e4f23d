using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Text;
using System.Threading;
using EnterpriseDT.Net.Proxy;
using EnterpriseDT.Util.License;
using EnterpriseDT.Util.Socks;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// FTP client with proxies, MODE Z compression, a transfer rate cap and CRC checks.
	/// </summary>
	public class ExFTPClient : FTPClient, IExFileTransferClient
	{
		private ProxySettings proxySettings = new ProxySettings();

		private SocksContext socksContext;

		private int maxTransferRate = -1;

		private bool modeZ;

		private LicenseProperties license = new LicenseProperties(null, null);

		internal override FTPControlSocket CreateControlSocket(string remoteHost, int controlPort, int timeout, Encoding encoding)
		{
			modeZ = false;
			return new ExFTPControlSocket(socksContext, proxySettings, remoteHost, controlPort, timeout, encoding);
		}

		/// <summary>HTTP and SOCKS proxy settings; NoProxy by default.</summary>
		public ProxySettings ProxySettings
		{
			get { return proxySettings; }
			set { proxySettings = value != null ? value : new ProxySettings(); }
		}

		/// <summary>SOCKS settings; they take precedence over ProxySettings.</summary>
		public SocksContext SocksContext
		{
			get { return socksContext; }
			set { socksContext = value; }
		}

		/// <summary>Maximum transfer rate in bytes a second, -1 for none.</summary>
		public int MaxTransferRate
		{
			get { return maxTransferRate; }
			set { maxTransferRate = value; }
		}

		/// <summary>Keeps the licence owner and key; Connect refuses until they are accepted.</summary>
		public void Unlock(string owner, string key)
		{
			license = new LicenseProperties(owner, key);
		}

		/// <summary>Checks the licence, then connects.</summary>
		public override void Connect()
		{
			license.CheckAnyProduct("ExFTPClient");
			base.Connect();
		}

		/// <summary>Sends MODE Z; from then on all data goes through zlib.</summary>
		public void EnableModeZCompression()
		{
			ValidateReply(SendCommand("MODE Z"), "200");
			modeZ = true;
		}

		internal override Stream WrapDataStream(Stream stream, bool write)
		{
			if (!modeZ) return stream;
			return new ZLibStream(stream, write ? CompressionMode.Compress : CompressionMode.Decompress, true);
		}

		internal override void Throttle(long bytes, DateTime start)
		{
			Sleep(maxTransferRate, bytes, start);
		}

		/// <summary>Sleeps until bytes at the given rate (bytes a second, -1 for none) are due.</summary>
		internal static void Sleep(int rate, long bytes, DateTime start)
		{
			if (rate <= 0) return;
			double due = bytes * 1000.0 / rate - (DateTime.Now - start).TotalMilliseconds;
			if (due > 0) Thread.Sleep((int)due);
		}

		/// <summary>CRC-32 of a remote file, by XCRC.</summary>
		public uint GetRemoteCRC(string remoteFile)
		{
			FTPReply reply = ValidateReply(SendCommand("XCRC " + remoteFile), "250");
			uint crc;
			if (!uint.TryParse(reply.ReplyText.Trim(), NumberStyles.HexNumber, null, out crc))
				throw new MalformedReplyException("Malformed XCRC reply: " + reply.ReplyText);
			return crc;
		}

		/// <summary>CRC-32 of a local file.</summary>
		public uint GetLocalCRC(string localPath)
		{
			Crc32 crc = new Crc32();
			using (FileStream file = File.OpenRead(localPath))
			{
				crc.Append(file);
			}
			return crc.GetCurrentHashAsUInt32();
		}

		/// <summary>Uploads the local directory's files matching the wildcard into the current remote directory.</summary>
		public void UploadMultiple(string localDir, string wildcard)
		{
			new ClientRecursiveOperations(this).PutFilesIntoCurrentDir(localDir, wildcard, true);
		}

		/// <summary>Uploads the local directory's files that the filter accepts into the current remote directory.</summary>
		public void UploadMultiple(string localDir, FileFilter filter)
		{
			new ClientRecursiveOperations(this).PutFilesIntoCurrentDir(localDir, filter, true);
		}

		/// <summary>Uploads matching files into the remote directory, with subdirectories when asked.</summary>
		public void UploadMultiple(string localDir, string remoteDir, string wildcard, bool recurse)
		{
			new ClientRecursiveOperations(this).Put(localDir, remoteDir, wildcard, true, recurse);
		}

		/// <summary>Uploads accepted files into the remote directory, with subdirectories when asked.</summary>
		public void UploadMultiple(string localDir, string remoteDir, FileFilter filter, bool recurse)
		{
			new ClientRecursiveOperations(this).Put(localDir, remoteDir, filter, true, recurse);
		}
	}
}
