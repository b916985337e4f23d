using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Proxy.Http;
using EnterpriseDT.Util.Socks;

namespace EnterpriseDT.Net.Proxy
{
	/// <summary>
	/// Makes the proxy connector for a SOCKS context or proxy settings.
	/// </summary>
	internal class ProxyConnectorFactory
	{
		/// <summary>A SOCKS connector over the context, with Socks4 settings of its address and port.</summary>
		internal static ProxyConnector CreateProxyConnector(SocksContext context)
		{
			SocksConnector connector = new SocksConnector(context);
			ProxySettings settings = new ProxySettings();
			settings.ProxyType = ProxyType.Socks4;
			settings.ProxyAddress = context.ProxyAddress.ToString();
			settings.ProxyPort = context.ProxyPort;
			connector.ProxySettings = settings;
			return connector;
		}

		/// <summary>The connector for the settings' proxy type.</summary>
		internal static ProxyConnector CreateProxyConnector(ProxySettings settings)
		{
			switch (settings.ProxyType)
			{
				case ProxyType.Http:
					return new HttpProxyConnector(settings);
				case ProxyType.Socks4:
					Socks4Context context = new Socks4Context(HostNameResolver.GetAddress(settings.ProxyAddress),
						settings.ProxyPort, settings.UserName, true);
					SocksConnector connector = new SocksConnector(context);
					connector.ProxySettings = settings;
					return connector;
				default:
					throw new FTPException("Unsupported proxy type: " + settings.ProxyType);
			}
		}
	}
}
