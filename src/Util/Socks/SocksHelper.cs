using System.Net;
using EnterpriseDT.Net;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// Speaks a SOCKS protocol over a socket already connected to the proxy.
	/// </summary>
	internal abstract class SocksHelper
	{
		/// <summary>Asks the proxy for a connection to host:port; throws if refused.</summary>
		internal abstract void Connect(BaseSocket socket, string host, int port);

		/// <summary>
		/// Asks the proxy to listen for a connection from host, reads its first reply and returns
		/// the end point it listens on.
		/// </summary>
		internal abstract IPEndPoint Bind(BaseSocket socket, string host);

		/// <summary>
		/// Waits for the proxy's second BIND reply, sent once the remote host has connected; after
		/// it the socket carries that connection.
		/// </summary>
		internal abstract void AcceptBind(BaseSocket socket);
	}
}
