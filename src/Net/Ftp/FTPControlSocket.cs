using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// The control connection: sends commands and reads replies, and makes the data sockets.
	/// </summary>
	internal abstract class FTPControlSocket
	{
		private const string EOL = "\r\n";

		private Logger log = Logger.GetLogger("FTPControlSocket");

		/// <summary>The server's address when connected directly.</summary>
		protected IPAddress remoteAddr;

		/// <summary>The socket of the control connection.</summary>
		protected BaseSocket controlSock;

		/// <summary>Timeout in milliseconds.</summary>
		protected int timeout;

		/// <summary>The server's name or address as given.</summary>
		protected string remoteHost;

		private Encoding encoding;

		private Stream stream;

		private bool connected;

		/// <summary>Raised when the control connection fails.</summary>
		internal event FTPErrorEventHandler CommandError;

		protected FTPControlSocket()
		{
		}

		/// <summary>Connects and reads the server's greeting.</summary>
		protected void Initialize(BaseSocket sock, string remoteHost, int controlPort, int timeout, Encoding encoding)
		{
			this.controlSock = sock;
			this.remoteHost = remoteHost;
			this.timeout = timeout;
			this.encoding = encoding != null ? encoding : Encoding.ASCII;
			try
			{
				SetSocketTimeout(sock, timeout);
				ConnectSocket(sock, remoteHost, controlPort);
				stream = sock.GetStream();
				connected = true;
				FTPReply reply = ReadReply();
				if (reply.ReplyCode != "220") throw new FTPException(reply);
			}
			catch
			{
				Close();
				throw;
			}
		}

		/// <summary>Connects the socket to the server.</summary>
		internal abstract void ConnectSocket(BaseSocket socket, string address, int port);

		/// <summary>A listening data socket on the given port (0 for any), announced by PORT.</summary>
		internal abstract FTPDataSocket NewActiveDataSocket(int port);

		/// <summary>A data socket connected to the server's passive address.</summary>
		internal abstract FTPDataSocket NewPassiveDataSocket(string ipAddress, int port);

		/// <summary>Sends PORT with the given end point.</summary>
		internal void SetDataPort(IPEndPoint ep)
		{
			byte[] ip = ep.Address.GetAddressBytes();
			string cmd = String.Format("PORT {0},{1},{2},{3},{4},{5}", ip[0], ip[1], ip[2], ip[3],
				ep.Port >> 8, ep.Port & 0xff);
			FTPReply reply = SendCommand(cmd);
			if (reply.ReplyCode != "200" && reply.ReplyCode != "250") throw new FTPException(reply);
		}

		/// <summary>Sets a socket's timeout.</summary>
		internal void SetSocketTimeout(BaseSocket sock, int timeout)
		{
			if (timeout > 0) sock.Timeout = timeout;
		}

		/// <summary>True until the connection is closed or fails.</summary>
		internal bool IsConnected
		{
			get { return connected; }
		}

		/// <summary>Timeout in milliseconds.</summary>
		internal int Timeout
		{
			get { return timeout; }
		}

		/// <summary>Sends a command and reads its reply.</summary>
		internal FTPReply SendCommand(string command)
		{
			WriteCommand(command);
			return ReadReply();
		}

		/// <summary>Sends a command without reading a reply.</summary>
		internal void WriteCommand(string command)
		{
			log.Debug("---> " + (command.StartsWith("PASS ") ? "PASS ********" : command));
			byte[] bytes = encoding.GetBytes(command + EOL);
			Guard(delegate { stream.Write(bytes, 0, bytes.Length); return null; });
		}

		/// <summary>Reads a reply, all the lines of a multi-line one.</summary>
		internal FTPReply ReadReply()
		{
			List<string> lines = new List<string>();
			string line = (string)Guard(ReadLine);
			lines.Add(line);
			if (line.Length > 3 && line[3] == '-')
			{
				string end = line.Substring(0, 3) + " ";
				do
				{
					line = (string)Guard(ReadLine);
					lines.Add(line);
				} while (!line.StartsWith(end) && line != end.Trim());
			}
			foreach (string l in lines) log.Debug(l);
			return new FTPReply(lines.ToArray());
		}

		private object ReadLine()
		{
			MemoryStream buf = new MemoryStream();
			int b;
			while ((b = stream.ReadByte()) != '\n')
			{
				if (b < 0) throw new IOException("Control connection closed by the server");
				buf.WriteByte((byte)b);
			}
			return encoding.GetString(buf.ToArray()).TrimEnd('\r');
		}

		/// <summary>Runs a socket operation; a failure closes the connection and raises CommandError.</summary>
		private object Guard(Func<object> operation)
		{
			if (!connected) throw new FTPException("The control connection is closed");
			try
			{
				return operation();
			}
			catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
			{
				Close();
				if (CommandError != null) CommandError(this, new FTPErrorEventArgs(ex));
				throw;
			}
		}

		/// <summary>Closes the connection.</summary>
		internal void Close()
		{
			connected = false;
			try
			{
				controlSock.Close();
			}
			catch (Exception ex)
			{
				log.Debug("Closing control socket: " + ex.Message);
			}
		}
	}
}
