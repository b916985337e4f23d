using System.IO;
using System.Net;

namespace EnterpriseDT.Net
{
	/// <summary>
	/// A stream socket, as the control and data connections use it.
	/// </summary>
	public abstract class BaseSocket
	{
		/// <summary>Connects to the end point.</summary>
		public abstract void Connect(EndPoint remoteEP);

		/// <summary>Binds to a local end point.</summary>
		public abstract void Bind(EndPoint localEP);

		/// <summary>Starts listening.</summary>
		public abstract void Listen(int backlog);

		/// <summary>Accepts a connection, waiting no longer than the receive timeout.</summary>
		public abstract BaseSocket Accept();

		/// <summary>Closes the socket.</summary>
		public abstract void Close();

		/// <summary>The local end point.</summary>
		public abstract EndPoint LocalEndPoint { get; }

		/// <summary>The remote end point.</summary>
		public abstract EndPoint RemoteEndPoint { get; }

		/// <summary>Receive and send timeout in milliseconds, 0 for none.</summary>
		public abstract int Timeout { get; set; }

		/// <summary>The stream over the connected socket.</summary>
		public abstract Stream GetStream();
	}
}
