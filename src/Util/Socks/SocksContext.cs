using System.Net;
using EnterpriseDT.Net;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// The settings of a SOCKS proxy, and the maker of the helper that speaks its protocol.
	/// </summary>
	public abstract class SocksContext
	{
		/// <summary>The default SOCKS port.</summary>
		private const int DefaultPort = 1080;

		private IPAddress proxyAddress;

		private int proxyPort = DefaultPort;

		/// <summary>A proxy on this host, at the default port.</summary>
		protected SocksContext()
			: this(IPAddress.Loopback, DefaultPort)
		{
		}

		/// <summary>A proxy at the given host name or dotted address, at the default port.</summary>
		protected SocksContext(string proxyAddress)
			: this(HostNameResolver.GetAddress(proxyAddress), DefaultPort)
		{
		}

		/// <summary>A proxy at the given host name or dotted address and port.</summary>
		protected SocksContext(string proxyAddress, int proxyPort)
			: this(HostNameResolver.GetAddress(proxyAddress), proxyPort)
		{
		}

		/// <summary>A proxy at the given address, at the default port.</summary>
		protected SocksContext(IPAddress proxyAddress)
			: this(proxyAddress, DefaultPort)
		{
		}

		/// <summary>A proxy at the given address and port.</summary>
		protected SocksContext(IPAddress proxyAddress, int proxyPort)
		{
			this.proxyAddress = proxyAddress;
			this.proxyPort = proxyPort;
		}

		/// <summary>The proxy's address.</summary>
		public IPAddress ProxyAddress
		{
			get { return proxyAddress; }
			set { proxyAddress = value; }
		}

		/// <summary>The proxy's port, 1080 by default.</summary>
		public int ProxyPort
		{
			get { return proxyPort; }
			set { proxyPort = value; }
		}

		/// <summary>Creates a helper speaking this context's SOCKS version.</summary>
		internal abstract SocksHelper NewHelper();
	}
}
