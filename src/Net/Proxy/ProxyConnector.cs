using System.Net;

namespace EnterpriseDT.Net.Proxy
{
	/// <summary>
	/// Asks a proxy, over a socket already connected to it, for connections to or from a host.
	/// </summary>
	internal abstract class ProxyConnector
	{
		/// <summary>The settings this connector was made from.</summary>
		internal ProxySettings ProxySettings { get; set; }

		/// <summary>The proxy's resolved end point.</summary>
		internal IPEndPoint ProxyEndPoint { get; set; }

		/// <summary>
		/// Asks the proxy, which socket is connected to, for a tunnel to remoteHost:remotePort;
		/// throws if the proxy refuses.
		/// </summary>
		internal abstract void Connect(BaseSocket socket, string remoteHost, int remotePort);

		/// <summary>
		/// Asks the proxy, which socket is connected to, to listen for a connection from remoteHost.
		/// </summary>
		internal abstract void Listen(BaseSocket socket, string remoteHost);
	}
}
