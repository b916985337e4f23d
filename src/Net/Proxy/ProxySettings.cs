using System.ComponentModel;

namespace EnterpriseDT.Net.Proxy
{
	/// <summary>
	/// Settings of the proxy that connections go through.
	/// </summary>
	public class ProxySettings
	{
		private ProxyType proxyType = ProxyType.NoProxy;

		private string proxyAddress;

		private int proxyPort;

		private string userName;

		private string password;

		/// <summary>Creates settings for no proxy.</summary>
		public ProxySettings()
		{
		}

		/// <summary>The kind of proxy, NoProxy by default.</summary>
		public ProxyType ProxyType
		{
			get { return proxyType; }
			set
			{
				if (proxyType == value) return;
				proxyType = value;
				OnPropertyChanged("ProxyType");
			}
		}

		/// <summary>The proxy's host name or dotted address.</summary>
		public string ProxyAddress
		{
			get { return proxyAddress; }
			set
			{
				if (proxyAddress == value) return;
				proxyAddress = value;
				OnPropertyChanged("ProxyAddress");
			}
		}

		/// <summary>The proxy's port.</summary>
		public int ProxyPort
		{
			get { return proxyPort; }
			set
			{
				if (proxyPort == value) return;
				proxyPort = value;
				OnPropertyChanged("ProxyPort");
			}
		}

		/// <summary>The user name given to the proxy, if any.</summary>
		public string UserName
		{
			get { return userName; }
			set
			{
				if (userName == value) return;
				userName = value;
				OnPropertyChanged("UserName");
			}
		}

		/// <summary>The password given to the proxy, if any.</summary>
		public string Password
		{
			get { return password; }
			set
			{
				if (password == value) return;
				password = value;
				OnPropertyChanged("Password");
			}
		}

		/// <summary>Called with the property's name on each change of a property.</summary>
		internal PropertyChangedEventHandler PropertyChangeHandler { get; set; }

		/// <summary>Tells the change handler, if any, that a property has changed.</summary>
		private void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChangeHandler;
			if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>The type, address and port (never the credentials).</summary>
		public override string ToString()
		{
			return proxyType + " " + proxyAddress + ":" + proxyPort;
		}
	}
}
