using System.Net;
using System.Net.Sockets;

namespace EnterpriseDT.Net
{
	/// <summary>
	/// Resolves host names and dotted addresses to IPv4 addresses.
	/// </summary>
	public class HostNameResolver
	{
		/// <summary>The IPv4 address of a name or dotted address.</summary>
		public static IPAddress GetAddress(string hostAddress)
		{
			IPAddress address;
			if (IPAddress.TryParse(hostAddress, out address)) return address;
			foreach (IPAddress a in Dns.GetHostAddresses(hostAddress))
			{
				if (a.AddressFamily == AddressFamily.InterNetwork) return a;
			}
			throw new SocketException((int)SocketError.HostNotFound);
		}
	}
}
