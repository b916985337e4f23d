using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EnterpriseDT.Net;
using EnterpriseDT.Net.Ftp;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// Speaks SOCKS4, or SOCKS4a for host names the proxy resolves.
	/// </summary>
	internal class Socks4Helper : SocksHelper
	{
		/// <summary>The SOCKS version sent in requests.</summary>
		private const byte Version = 4;

		/// <summary>The CONNECT command.</summary>
		private const byte CommandConnect = 1;

		/// <summary>The BIND command.</summary>
		private const byte CommandBind = 2;

		/// <summary>The reply code of a granted request.</summary>
		private const byte Granted = 90;

		/// <summary>The length of a reply.</summary>
		private const int ReplyLength = 8;

		private Socks4Context context;

		/// <summary>Creates a helper using the context's user name and resolution setting.</summary>
		internal Socks4Helper(Socks4Context context)
		{
			this.context = context;
		}

		/// <summary>Asks the proxy for a connection to host:port; throws if refused.</summary>
		internal override void Connect(BaseSocket socket, string host, int port)
		{
			Stream stream = socket.GetStream();
			SendRequest(stream, CommandConnect, host, port);
			ReadReply(stream);
		}

		/// <summary>
		/// Asks the proxy to listen for a connection from host, reads its first reply and returns
		/// the end point it listens on (the proxy's own address when the reply gives 0.0.0.0).
		/// </summary>
		internal override IPEndPoint Bind(BaseSocket socket, string host)
		{
			Stream stream = socket.GetStream();
			SendRequest(stream, CommandBind, host, 0);
			IPEndPoint bound = ReadReply(stream);
			if (bound.Address.Equals(IPAddress.Any))
			{
				bound = new IPEndPoint(((IPEndPoint)socket.RemoteEndPoint).Address, bound.Port);
			}
			return bound;
		}

		/// <summary>
		/// Waits for the proxy's second BIND reply, sent once the remote host has connected.
		/// </summary>
		internal override void AcceptBind(BaseSocket socket)
		{
			ReadReply(socket.GetStream());
		}

		/// <summary>
		/// Sends a request: version, command, port, address and user name; for a host name the
		/// proxy resolves (SOCKS4a), address 0.0.0.1 and the name after the user name.
		/// </summary>
		private void SendRequest(Stream stream, byte command, string host, int port)
		{
			byte[] address;
			string hostName = null;
			if (IsDottedAddress(host))
			{
				address = IPAddress.Parse(host).GetAddressBytes();
			}
			else if (context.UseClientNameResolution)
			{
				IPAddress resolved = HostNameResolver.GetAddress(host);
				if (resolved.AddressFamily != AddressFamily.InterNetwork)
				{
					throw new FTPException("SOCKS4 supports IPv4 addresses only: " + host);
				}
				address = resolved.GetAddressBytes();
			}
			else
			{
				address = new byte[] { 0, 0, 0, 1 };
				hostName = host;
			}

			MemoryStream request = new MemoryStream();
			request.WriteByte(Version);
			request.WriteByte(command);
			request.WriteByte((byte)(port >> 8));
			request.WriteByte((byte)port);
			request.Write(address, 0, address.Length);
			byte[] user = Encoding.UTF8.GetBytes(context.UserName ?? "");
			request.Write(user, 0, user.Length);
			request.WriteByte(0);
			if (hostName != null)
			{
				byte[] name = Encoding.UTF8.GetBytes(hostName);
				request.Write(name, 0, name.Length);
				request.WriteByte(0);
			}
			byte[] bytes = request.ToArray();
			stream.Write(bytes, 0, bytes.Length);
			stream.Flush();
		}

		/// <summary>
		/// Reads an 8-byte reply, throwing unless it grants the request; returns the end point it
		/// gives.
		/// </summary>
		private static IPEndPoint ReadReply(Stream stream)
		{
			byte[] reply = new byte[ReplyLength];
			int read = 0;
			while (read < ReplyLength)
			{
				int n = stream.Read(reply, read, ReplyLength - read);
				if (n <= 0) throw new IOException("SOCKS4 proxy closed the connection before replying");
				read += n;
			}
			if (reply[1] != Granted)
			{
				throw new FTPException("SOCKS4 request rejected (code " + reply[1] + ")");
			}
			int port = (reply[2] << 8) | reply[3];
			byte[] address = new byte[4];
			Array.Copy(reply, 4, address, 0, 4);
			return new IPEndPoint(new IPAddress(address), port);
		}

		/// <summary>Whether host is an IPv4 address in dotted form, like 127.0.0.1.</summary>
		private static bool IsDottedAddress(string host)
		{
			IPAddress address;
			return host.Split('.').Length == 4 && IPAddress.TryParse(host, out address)
				&& address.AddressFamily == AddressFamily.InterNetwork;
		}
	}
}
