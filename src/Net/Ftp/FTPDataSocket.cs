using System.IO;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// A data connection.
	/// </summary>
	internal abstract class FTPDataSocket
	{
		/// <summary>The socket, connected or listening.</summary>
		protected BaseSocket sock;

		/// <summary>The stream of the data, connecting first where needed.</summary>
		internal abstract Stream DataStream { get; }

		/// <summary>Closes the data connection.</summary>
		internal virtual void Close()
		{
			sock.Close();
		}
	}

	/// <summary>
	/// A data connection that the client opened to the server (PASV).
	/// </summary>
	internal class FTPPassiveDataSocket : FTPDataSocket
	{
		/// <summary>Wraps an already connected socket.</summary>
		internal FTPPassiveDataSocket(BaseSocket sock)
		{
			this.sock = sock;
		}

		internal override Stream DataStream
		{
			get { return sock.GetStream(); }
		}
	}

	/// <summary>
	/// A data connection that the server opens to the client (PORT): accepted on first use.
	/// </summary>
	internal class FTPActiveDataSocket : FTPDataSocket
	{
		/// <summary>The accepted connection, once there is one.</summary>
		protected BaseSocket acceptedSock;

		/// <summary>Wraps a listening socket.</summary>
		internal FTPActiveDataSocket(BaseSocket sock)
		{
			this.sock = sock;
		}

		/// <summary>Waits for the server's connection.</summary>
		protected virtual void AcceptConnection()
		{
			acceptedSock = sock.Accept();
		}

		internal override Stream DataStream
		{
			get
			{
				if (acceptedSock == null) AcceptConnection();
				return acceptedSock.GetStream();
			}
		}

		internal override void Close()
		{
			if (acceptedSock != null && acceptedSock != sock) acceptedSock.Close();
			base.Close();
		}
	}
}
