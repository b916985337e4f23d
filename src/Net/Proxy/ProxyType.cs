namespace EnterpriseDT.Net.Proxy
{
	/// <summary>
	/// The kind of proxy connections go through.
	/// </summary>
	public enum ProxyType
	{
		/// <summary>Connect directly, without a proxy.</summary>
		NoProxy,

		/// <summary>An HTTP proxy, tunnelling with CONNECT (passive mode only).</summary>
		Http,

		/// <summary>A SOCKS4 (or SOCKS4a) proxy.</summary>
		Socks4
	}
}
