using System.IO;
using System.Text;
using EnterpriseDT.Net.Ftp;

namespace EnterpriseDT.Net.Proxy.Http
{
	/// <summary>
	/// Tunnels connections through an HTTP proxy with CONNECT.
	/// </summary>
	internal class HttpProxyConnector : ProxyConnector
	{
		/// <summary>Creates a connector for the proxy of the given settings.</summary>
		internal HttpProxyConnector(ProxySettings settings)
		{
			ProxySettings = settings;
		}

		/// <summary>
		/// Sends CONNECT remoteHost:remotePort and reads the answer, throwing an FTPException
		/// with the proxy's status line on anything but 200.
		/// </summary>
		internal override void Connect(BaseSocket socket, string remoteHost, int remotePort)
		{
			string hostPort = (remoteHost.IndexOf(':') >= 0 ? "[" + remoteHost + "]" : remoteHost) + ":" + remotePort;
			HttpRequest request = new HttpRequest();
			request.SetHeaderBegin("CONNECT " + hostPort + " HTTP/1.0");
			request.SetHeaderField("Host", hostPort);
			if (!string.IsNullOrEmpty(ProxySettings.UserName))
			{
				request.SetBasicAuthentication(ProxySettings.UserName, ProxySettings.Password);
			}
			Stream stream = socket.GetStream();
			byte[] bytes = Encoding.UTF8.GetBytes(request.ToString());
			stream.Write(bytes, 0, bytes.Length);
			stream.Flush();
			HttpHeader response = HttpHeader.Read(stream);
			if (response.StatusCode != 200)
			{
				throw new FTPException("HTTP proxy refused CONNECT to " + hostPort + ": " + response.Begin);
			}
		}

		/// <summary>Always throws: an HTTP proxy cannot listen for connections.</summary>
		internal override void Listen(BaseSocket socket, string remoteHost)
		{
			throw new FTPException("HTTP proxy will not work for active (PORT) mode. Switch to passive (PASV) mode");
		}

		/// <summary>Names the proxy.</summary>
		public override string ToString()
		{
			return "HttpProxyConnector: " + ProxySettings;
		}
	}
}
