using System.IO;
using System.Net;
using System.Net.Sockets;

namespace EnterpriseDT.Net
{
	/// <summary>
	/// BaseSocket over a System.Net.Sockets.Socket.
	/// </summary>
	public class StandardSocket : BaseSocket
	{
		private Socket socket;

		private NetworkStream stream;

		/// <summary>Creates a new socket.</summary>
		public StandardSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
			: this(new Socket(addressFamily, socketType, protocolType))
		{
		}

		private StandardSocket(Socket socket)
		{
			this.socket = socket;
		}

		public override void Connect(EndPoint remoteEP)
		{
			socket.Connect(remoteEP);
		}

		public override void Bind(EndPoint localEP)
		{
			socket.Bind(localEP);
		}

		public override void Listen(int backlog)
		{
			socket.Listen(backlog);
		}

		public override BaseSocket Accept()
		{
			// Timeout is in milliseconds and Poll takes microseconds: 60000 ms gives 60,000,000
			// µs. A product beyond int.MaxValue waits with no limit, and 0 skips the wait.
			if (Timeout > 0 && !socket.Poll(Timeout * 1000L > int.MaxValue ? -1 : Timeout * 1000, SelectMode.SelectRead))
				throw new SocketException((int)SocketError.TimedOut);
			StandardSocket accepted = new StandardSocket(socket.Accept());
			// The accepted socket inherits the listener's timeouts.
			accepted.Timeout = Timeout;
			return accepted;
		}

		public override void Close()
		{
			// The stream does not own the socket, so the socket is closed separately after it.
			if (stream != null) stream.Close();
			socket.Close();
		}

		public override EndPoint LocalEndPoint
		{
			get { return socket.LocalEndPoint; }
		}

		public override EndPoint RemoteEndPoint
		{
			get { return socket.RemoteEndPoint; }
		}

		public override int Timeout
		{
			get { return socket.ReceiveTimeout; }
			set
			{
				socket.ReceiveTimeout = value;
				socket.SendTimeout = value;
			}
		}

		public override Stream GetStream()
		{
			// ownsSocket is false, so closing this stream alone leaves the socket open.
			if (stream == null) stream = new NetworkStream(socket, false);
			return stream;
		}
	}
}
