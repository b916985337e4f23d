#region Using directives

using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Proxy;

#endregion

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Class that handles FTP data connections on the client end, when the client is
	/// connecting to the server, configured for connecting through proxy (not only socks)
	/// </summary>
	internal class ExFTPPassiveDataSocket : FTPPassiveDataSocket
	{
		/// <summary>
		/// Null when the data connection goes straight to the server rather than through a proxy.
		/// </summary>
		protected ProxyConnector proxyConnector;
		                                                          
		private Logger log = Logger.GetLogger("ExFTPPassiveDataSocket");

		/// <summary>
		/// The socket arrives already connected by the control socket's passive setup.
		/// </summary>
		internal ExFTPPassiveDataSocket (ProxyConnector proxyConnector, BaseSocket sock) : base (sock) 
		{
			this.proxyConnector = proxyConnector;
			if (log.DebugEnabled)
			{
				log.Debug ("Created passive data-socket: ProxyConnector={0}", proxyConnector);
			}
		}
	}
}
