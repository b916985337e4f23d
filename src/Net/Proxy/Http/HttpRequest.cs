namespace EnterpriseDT.Net.Proxy.Http
{
	/// <summary>
	///  HTTP Request Header
	///  This class handles simple requests only.
	/// </summary>
	public class HttpRequest : HttpHeader
	{

        /// <summary>
        /// Constructor
        /// </summary>
        public HttpRequest()
        {
        }


        /// <summary>
        /// Set the header begin
        /// </summary>
        /// <param name="begin">first line</param>
        public void SetHeaderBegin(string begin)
        {
            // The first line is stored as given, so the caller supplies the complete request line.
            this.begin = begin;
        }

	    /// <summary>
        /// Basic authentication
        /// </summary>
        public void SetBasicAuthentication(string username, string password)
        {
            // Username and password are joined with a colon before encoding, for example "bob" and
            // "pw" become "bob:pw".
            string s = username + ":" + password;
            // This sets the Proxy-Authorization field, which carries credentials to the proxy
            // rather than to the target server.
            SetHeaderField("Proxy-Authorization", "Basic " + Base64Encode(s));
        }

    }
}
