using System.Net;
using EnterpriseDT.Net;
using EnterpriseDT.Net.Proxy;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// Connects and listens through a SOCKS proxy.
	/// </summary>
	internal class SocksConnector : ProxyConnector
	{
		private SocksContext context;

		private SocksHelper helper;

		/// <summary>Creates a connector over the context, with a helper made by it.</summary>
		internal SocksConnector(SocksContext context)
		{
			this.context = context;
			helper = context.NewHelper();
		}

		/// <summary>The end point the proxy listens on after Listen.</summary>
		internal IPEndPoint BindingEndPoint { get; private set; }

		/// <summary>Asks the proxy for a connection to remoteHost:remotePort; throws if refused.</summary>
		internal override void Connect(BaseSocket socket, string remoteHost, int remotePort)
		{
			helper.Connect(socket, remoteHost, remotePort);
		}

		/// <summary>
		/// Asks the proxy to listen for a connection from remoteHost, setting BindingEndPoint.
		/// </summary>
		internal override void Listen(BaseSocket socket, string remoteHost)
		{
			BindingEndPoint = helper.Bind(socket, remoteHost);
		}

		/// <summary>
		/// Waits until the remote host has connected to the proxy; after it the socket carries
		/// that connection.
		/// </summary>
		internal void AcceptBind(BaseSocket socket)
		{
			helper.AcceptBind(socket);
		}

		/// <summary>Names the context.</summary>
		public override string ToString()
		{
			return "SocksConnector: " + context;
		}
	}
}
