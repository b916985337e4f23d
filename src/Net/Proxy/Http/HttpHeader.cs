using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EnterpriseDT.Net.Proxy.Http
{
	/// <summary>
	/// An HTTP header: the first line and the fields after it.
	/// </summary>
	public class HttpHeader
	{
		/// <summary>Longest header Read accepts, in bytes.</summary>
		private const int MaxHeaderLength = 65536;

		/// <summary>The first line (request or status line), without its CRLF.</summary>
		protected string begin;

		/// <summary>The field names, in order.</summary>
		private List<string> names = new List<string>();

		/// <summary>The field values, matching names.</summary>
		private List<string> values = new List<string>();

		/// <summary>The first line (request or status line).</summary>
		public string Begin
		{
			get { return begin; }
		}

		/// <summary>
		/// Sets a field, replacing the value of an existing field of that name in its place,
		/// else adding it at the end.
		/// </summary>
		public void SetHeaderField(string name, string value)
		{
			int i = IndexOf(name);
			if (i >= 0)
			{
				names[i] = name;
				values[i] = value;
			}
			else
			{
				names.Add(name);
				values.Add(value);
			}
		}

		/// <summary>The value of the named field (case-insensitive), or null if absent.</summary>
		public string GetHeaderField(string name)
		{
			int i = IndexOf(name);
			return i >= 0 ? values[i] : null;
		}

		/// <summary>The index of the named field (case-insensitive), or -1.</summary>
		private int IndexOf(string name)
		{
			for (int i = 0; i < names.Count; i++)
			{
				if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase)) return i;
			}
			return -1;
		}

		/// <summary>The base64 encoding of the string's UTF-8 bytes.</summary>
		public static string Base64Encode(string s)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
		}

		/// <summary>
		/// The status code of a status line like "HTTP/1.0 200 Connection established",
		/// or -1 if the line is malformed.
		/// </summary>
		internal int StatusCode
		{
			get
			{
				if (begin == null || !begin.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase)) return -1;
				string[] tokens = begin.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				int code;
				if (tokens.Length < 2 || tokens[1].Length != 3 || !int.TryParse(tokens[1], out code)) return -1;
				return code;
			}
		}

		/// <summary>
		/// Reads a header byte by byte up to and including the blank line that ends it, and no
		/// further; throws an IOException if the stream ends first.
		/// </summary>
		internal static HttpHeader Read(Stream stream)
		{
			HttpHeader header = new HttpHeader();
			string line = ReadLine(stream, 0);
			int length = line.Length;
			header.begin = line;
			string lastName = null;
			while (true)
			{
				line = ReadLine(stream, length);
				length += line.Length + 2;
				if (line.Length == 0) break;
				if ((line[0] == ' ' || line[0] == '\t') && lastName != null)
				{
					// a folded line continues the previous field's value
					header.SetHeaderField(lastName, header.GetHeaderField(lastName) + " " + line.Trim());
					continue;
				}
				int colon = line.IndexOf(':');
				if (colon <= 0) continue;
				lastName = line.Substring(0, colon).Trim();
				header.SetHeaderField(lastName, line.Substring(colon + 1).Trim());
			}
			return header;
		}

		/// <summary>
		/// Reads one line ended by CRLF or LF, returning it without the ending.
		/// </summary>
		private static string ReadLine(Stream stream, int readSoFar)
		{
			MemoryStream line = new MemoryStream();
			while (true)
			{
				int b = stream.ReadByte();
				if (b < 0) throw new IOException("Connection closed while reading the HTTP header");
				if (b == '\n') break;
				if (readSoFar + line.Length >= MaxHeaderLength)
				{
					throw new IOException("HTTP header longer than " + MaxHeaderLength + " bytes");
				}
				line.WriteByte((byte)b);
			}
			byte[] bytes = line.ToArray();
			int count = bytes.Length;
			if (count > 0 && bytes[count - 1] == '\r') count--;
			return Encoding.Latin1.GetString(bytes, 0, count);
		}

		/// <summary>The text sent: the first line, each "Name: value" line, then a blank line, all ended by CRLF.</summary>
		public override string ToString()
		{
			StringBuilder text = new StringBuilder();
			text.Append(begin).Append("\r\n");
			for (int i = 0; i < names.Count; i++)
			{
				text.Append(names[i]).Append(": ").Append(values[i]).Append("\r\n");
			}
			text.Append("\r\n");
			return text.ToString();
		}
	}
}
