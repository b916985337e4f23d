using EnterpriseDT.Net.Proxy;
using EnterpriseDT.Util.Socks;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// A file transfer client with proxies, a transfer rate cap and CRCs.
	/// </summary>
	public interface IExFileTransferClient : IFileTransferClient
	{
		/// <summary>HTTP and SOCKS proxy settings.</summary>
		ProxySettings ProxySettings { get; set; }

		/// <summary>SOCKS settings; they take precedence over ProxySettings.</summary>
		SocksContext SocksContext { get; set; }

		/// <summary>Maximum transfer rate in bytes a second, -1 for none.</summary>
		int MaxTransferRate { get; set; }

		/// <summary>Stores the licence owner and key; the client is locked until they are accepted.</summary>
		void Unlock(string owner, string key);

		/// <summary>CRC-32 of a remote file.</summary>
		uint GetRemoteCRC(string remoteFile);

		/// <summary>CRC-32 of a local file.</summary>
		uint GetLocalCRC(string localPath);
	}
}
