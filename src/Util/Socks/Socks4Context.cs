using System.Net ;
using System.Net.Sockets ;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// Defines the SOCKS protocol V4 - for the corresponding Socks4Helper class to use and
	/// the client to set.
	/// </summary>
	public class Socks4Context : SocksContext
	{
		/// <summary>Creates SOCKS context with local proxy.
		/// The context defines the proxy settings - this one defines the proxy as
		/// localhost, if the proxy is not at this address set appropriately.</summary>
		public Socks4Context()
		{
			// Starts with an empty user name rather than null, so callers of UserName get a string
			// without a null check.
			userName = "";
			// The parameterless constructor defaults to client-side resolution, while the
			// constructors that take an address but no flag default to server-side resolution.
			useClientNameResolution = true;
		}
		/// <summary>
		/// Creates SOCKS context with given proxy address.
		/// The context defines the proxy settings.</summary> 
		/// <param name="proxyAddress">proxy host IP address as a string</param>
		/// <param name="userName">the user's login name</param>
		public Socks4Context(string proxyAddress, string userName)
			: base(proxyAddress)
		{
			// Stored as given, so a null argument leaves UserName null instead of the empty
			// default.
			this.userName = userName;
			// Without the flag, the proxy resolves host names, unlike the parameterless
			// constructor, which sets this to true.
			useClientNameResolution = false;
		}
		/// <summary>
		/// Creates SOCKS context with given proxy address.
		/// The context defines the proxy settings.</summary> 
		/// <param name="proxyAddress">proxy host IP address as a string</param>
		/// <param name="userName">the user's login name</param>
		/// <param name="useClientNameResolution"> whether to use the name resolution of this side
		/// or the SOCKS server side.</param>
		public Socks4Context(string proxyAddress, string userName,
			bool useClientNameResolution)
			: base(proxyAddress)
		{
			this.userName = userName;
			// An explicit flag overrides the default, which otherwise depends on which constructor
			// is used.
			this.useClientNameResolution = useClientNameResolution;
		}
		/// <summary>
		/// Creates SOCKS context with given proxy settings.
		/// The context defines the proxy settings.</summary>
		/// <param name="proxyAddress">the proxy host as a string</param>
		/// <param name="proxyPort">the proxy port number</param>
		/// <param name="userName">the user's login name</param>
		public Socks4Context(string proxyAddress, int proxyPort,
			string userName)
			: base(proxyAddress, proxyPort)
		{
			this.userName = userName;
			// As in the two-argument constructor, omitting the flag means the SOCKS server does
			// the host lookups.
			useClientNameResolution = false;
		}
		/// <summary>
		/// Creates SOCKS context with given proxy settings.
		/// The context defines the proxy settings.</summary>
		/// <param name="proxyAddress">the proxy host as a string</param>
		/// <param name="proxyPort">the proxy port number</param>
		/// <param name="userName">the user's login name</param>
		/// <param name="useClientNameResolution"> whether to use the name resolution of this side
		/// or the SOCKS server side.</param>
		public Socks4Context(string proxyAddress, int proxyPort,
			string userName, bool useClientNameResolution)
			: base(proxyAddress, proxyPort)
		{
			this.userName = userName;
			this.useClientNameResolution = useClientNameResolution;
		}
		/// <summary>
		/// Creates SOCKS context with given proxy settings.
		/// The context defines the proxy settings.</summary>
		/// <param name="proxyAddress">the proxy host's IP address</param>
		/// <param name="userName">the user's login name</param>
		/// <param name="useClientNameResolution"> whether to use the name resolution of this side
		/// or the SOCKS server side.</param>
		public Socks4Context(IPAddress proxyAddress, string userName,
			bool useClientNameResolution)
			: base(proxyAddress)
		{
			this.userName = userName;
			this.useClientNameResolution = useClientNameResolution;
		}
		/// <summary>
		/// Creates SOCKS context with given proxy settings.
		/// The context defines the proxy settings.</summary>
		/// <param name="proxyAddress">the proxy host's IP address</param>
		/// <param name="proxyPort">the proxy port number</param>
		/// <param name="userName">the user's login name</param>
		/// <param name="useClientNameResolution"> whether to use the name resolution of this side
		/// or the SOCKS server side.</param>
		public Socks4Context(IPAddress proxyAddress, int proxyPort,
			string userName, bool useClientNameResolution)
			: base(proxyAddress, proxyPort)
		{
			this.userName = userName;
			this.useClientNameResolution = useClientNameResolution;
		}
		/// <summary>Create a new SOCKS helper for this context</summary>
		internal override SocksHelper NewHelper()
		{
			// Each call returns a new helper bound to this context, so later changes to UserName
			// or UseClientNameResolution reach any helper that reads them from the context.
			return new Socks4Helper(this);
		}


		/// <summary>
		/// For storing the user name for SOCKS versions that support this.
		/// </summary>
		private string userName = "";
		/// <summary>Gets or sets the user name</summary>
		public string UserName
		{
			get { return userName; }
			// No check is made here, so null or any other string is kept as set.
			set { userName = value; }
		}

		/// <summary>
		/// Whether to use the name resolution of this host when making
		/// host lookups.
		/// </summary> 
		private bool useClientNameResolution = true;
		/// <summary>
		/// Control whether this side does the host DNS lookups or the socks
		/// server side.
		/// If true defers resolution to the client, if false the SOCKS server host is used.
		/// </summary>
		public bool UseClientNameResolution
		{
			get { return useClientNameResolution; }
			// True means this host resolves names before contacting the proxy; false passes the
			// name to the SOCKS server.
			set { useClientNameResolution = value; }
		}

		/// <summary>Man-readable string for debugging purposes</summary>
		public override string ToString()
		{
			// Only the address and port appear, never the user name.
			return "SOCKS4 - " + ProxyAddress + ":" + ProxyPort;
		}
	}
}
