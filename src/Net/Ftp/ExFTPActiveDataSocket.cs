using EnterpriseDT.Net.Proxy;
using EnterpriseDT.Util.Socks;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// An active data connection, direct or through a SOCKS proxy's BIND.
	/// </summary>
	internal class ExFTPActiveDataSocket : FTPActiveDataSocket
	{
		/// <summary>Null when the server connects directly.</summary>
		protected ProxyConnector proxyConnector;

		/// <summary>Wraps a listening socket, or one on which a BIND was made.</summary>
		internal ExFTPActiveDataSocket(ProxyConnector proxyConnector, BaseSocket sock) : base(sock)
		{
			this.proxyConnector = proxyConnector;
		}

		/// <summary>Through a proxy, the BIND's second reply means the server has connected.</summary>
		protected override void AcceptConnection()
		{
			if (proxyConnector == null)
			{
				base.AcceptConnection();
				return;
			}
			((SocksConnector)proxyConnector).AcceptBind(sock);
			acceptedSock = sock;
		}
	}
}
