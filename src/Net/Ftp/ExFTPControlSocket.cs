#region Using directives

using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Proxy;
using EnterpriseDT.Util.Socks;

#endregion

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Class that handles socket-level communication with a FTP-server
	/// </summary>
	internal class ExFTPControlSocket : FTPControlSocket
	{		
		private Logger log = Logger.GetLogger("ExFTPControlSocket");

		protected ProxyConnector proxyConnector = null;
		protected IPEndPoint proxyEndPoint = null;
		
		internal ExFTPControlSocket (SocksContext socksContext, ProxySettings proxySettings, String remoteHost, 
			int controlPort, int timeout, Encoding encoding) 
		{
			BaseSocket socket = new StandardSocket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			Initialize ( socket, socksContext, proxySettings, remoteHost, controlPort, timeout, encoding);
		}
		
		protected void Initialize (BaseSocket socket, SocksContext socksContext, ProxySettings proxySettings, 
			String remoteHost, int controlPort, int timeout, Encoding encoding) 
		{
			// A SOCKS context takes precedence over proxy settings. Settings of type NoProxy, or
			// no settings at all, leave proxyConnector null, and every later connection then goes
			// direct.
			if (socksContext != null) 
			{
				proxyConnector = ProxyConnectorFactory.CreateProxyConnector (socksContext);
				proxyEndPoint = new IPEndPoint (socksContext.ProxyAddress, socksContext.ProxyPort); 
				proxyConnector.ProxyEndPoint = proxyEndPoint;
			} 
			else if (proxySettings != null && proxySettings.ProxyType != ProxyType.NoProxy) 
			{
				proxyConnector = ProxyConnectorFactory.CreateProxyConnector (proxySettings);
				// resolve the proxyEndPoint
				IPAddress proxyAddress = HostNameResolver.GetAddress (proxySettings.ProxyAddress);
				proxyEndPoint = new IPEndPoint (proxyAddress, proxySettings.ProxyPort);
				proxyConnector.ProxyEndPoint = proxyEndPoint;
			}

			base.Initialize (socket, remoteHost, controlPort, timeout, encoding);

			if (log.DebugEnabled) 
			{
				log.Debug (String.Format ("Created control-socket: SocksContext={0}, " +
					"ProxySettings={1}, RemoteHost={2}, controlPort={3}, timeout={4}", 
					socksContext, proxySettings, remoteHost, controlPort, timeout));
			}
		}

		protected ExFTPControlSocket ()
		{
		}
		
		/// <summary>
		/// Direct connections resolve the host locally and keep the result in remoteAddr. Through a
		/// proxy, the unresolved host name and port are handed to the proxy connector after
		/// connecting to the proxy itself.
		/// </summary>
		internal override void ConnectSocket (BaseSocket socket, String address, int port) 
		{
			if (proxyConnector == null) 
			{
				// first resolve it
				remoteAddr = HostNameResolver.GetAddress (address);				
				if (log.DebugEnabled) 
				{
					log.Debug ("Connecting directly to ftp-server " + address + ":" + port);
				}
				socket.Connect (new IPEndPoint (remoteAddr, port));
				return;
			}

			if (log.DebugEnabled) 
			{
				log.Debug ("Connecting to proxy " + proxyEndPoint.Address + ":" + proxyEndPoint.Port);
			}
			socket.Connect (proxyEndPoint);
			if (log.DebugEnabled) 
			{
				log.Debug ("Sending proxy connect request " + address + ":" + port);
			}
			proxyConnector.Connect (socket, address, port);
		}

		internal override FTPDataSocket NewActiveDataSocket (int port) 
		{
			log.Debug ("NewActiveDataSocket(" + port + ")");
			BaseSocket newSock = new StandardSocket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			InitActiveDataSocket (port, newSock);

			return new ExFTPActiveDataSocket (proxyConnector, newSock);
		}

		protected void InitActiveDataSocket (int port, BaseSocket sock)
		{
			try 
			{
				if (proxyConnector == null) 
				{
					if (log.DebugEnabled) 
					{
						log.Debug ("Binding " + ((IPEndPoint)controlSock.LocalEndPoint).Address);
					}
					// Binds to the control connection's local address, so the data port advertised
					// to the server is on an interface the server already reaches.
					IPEndPoint localEP = new IPEndPoint ( ((IPEndPoint)controlSock.LocalEndPoint).Address, port);
					sock.Bind (localEP);
					sock.Listen (5);

					// Reads LocalEndPoint after Bind so the port actually assigned is advertised,
					// e.g. an OS-chosen one when port is 0.
					SetDataPort ((IPEndPoint)sock.LocalEndPoint);
				}
				else 
				{
					// Rejected before any connection to the proxy is opened.
					if (proxyConnector.ProxySettings.ProxyType == ProxyType.Http) 
					{
						throw new FTPException ("HTTP proxy will not work for active (PORT) mode. Switch to passive (PASV) mode");
					}

					// connect to the proxy
					SetSocketTimeout (sock, timeout);

					log.Debug ("Connecting to proxy");	
					sock.Connect (proxyEndPoint);
					
					if (log.DebugEnabled) 
					{
						log.Debug ("Requesting proxy to listen to connections from " + remoteHost);
					}
					proxyConnector.Listen (sock, remoteHost);

					// Any non-HTTP connector is cast to SocksConnector here. The advertised
					// endpoint is the proxy's binding endpoint, not a local one.
					SetDataPort ( ((SocksConnector)proxyConnector).BindingEndPoint);
				}
			}
			catch (Exception t) 
			{
				// On any failure the new socket is closed and the original exception rethrown, so
				// callers never receive a half-initialised socket.
				log.Error ("Failed to create listening socket", t);
				sock.Close ();
				throw;
			}
		}

		internal override FTPDataSocket NewPassiveDataSocket (string ipAddress, int port) 
		{
			log.Debug ("NewPassiveDataSocket(" + ipAddress + "," + port + ")");
			BaseSocket newSock = new StandardSocket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			InitPassiveDataSocket (ipAddress, port, newSock);

			return new ExFTPPassiveDataSocket (proxyConnector, newSock);
		}

		protected void InitPassiveDataSocket (String ipAddress, int port, BaseSocket sock)
		{
			try 
			{
				SetSocketTimeout (sock, timeout);
				// Uses the same direct-or-proxy path as the control connection.
				ConnectSocket (sock, ipAddress, port);
			}
			catch (Exception t) 
			{
				log.Error ("Failed to create connecting socket", t);
				sock.Close ();
				throw;
			}
		}
	}
}
