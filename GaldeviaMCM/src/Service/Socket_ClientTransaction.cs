using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Rtc.Sip;

namespace Galdevia.MCM.Service
{
	/// <summary>
	/// A SIP request sent by MCM itself over a socket
	/// </summary>
	public class Socket_Request : Request
	{
		public string Method;
		/// <summary>The address the request went to</summary>
		public string destIPAddress;

		public Socket_Request(string method, string requestUri)
			: base(requestUri)
		{
			Method = method;
		}
	}

	/// <summary>
	/// The final response to a Socket_Request; Content is the response as received
	/// </summary>
	public class Socket_Response : Message
	{
		public int StatusCode;
		public string Content;
	}

	public class Socket_ResponseReceivedEventArgs : EventArgs
	{
		public Socket_ClientTransaction ClientTransaction;
		public Socket_Response Response;

		public Socket_ResponseReceivedEventArgs(Socket_ClientTransaction clientTransaction, Socket_Response response)
		{
			ClientTransaction = clientTransaction;
			Response = response;
		}
	}

	/// <summary>
	/// One SIP client transaction over TCP: SendRequest returns at once and ResponseReceived is
	/// raised on another thread with the final response, or with a 504 when none came in time.
	/// </summary>
	public class Socket_ClientTransaction
	{
		private const int DEFAULT_PORT = 5060;

		/// <summary>Milliseconds to wait for a final response, as SIP's timer B</summary>
		public static int Timeout = 32000;

		public delegate void ResponseReceivedEventHandler(object sender, Socket_ResponseReceivedEventArgs e);
		public event ResponseReceivedEventHandler ResponseReceived;

		/// <summary>Send to this machine rather than to the Request-URI's host</summary>
		public bool useLocalHost = false;
		public Socket_Request Request;

		public void SendRequest(Socket_Request request)
		{
			Request = request;
			string host;
			int port;
			ParseDestination(request.RequestUri, out host, out port);
			request.destIPAddress = useLocalHost ? "127.0.0.1" : host;
			Thread thread = new Thread(delegate() { Run(request.destIPAddress, port); });
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// The host is the maddr parameter when there is one, else the host part; the port that
		/// follows the host, else 5060.
		/// </summary>
		private static void ParseDestination(string uri, out string host, out int port)
		{
			string rest = uri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) ? uri.Substring(4) : uri;
			string[] parts = rest.Split(';');
			string hostPort = parts[0].Substring(parts[0].IndexOf('@') + 1);
			int colon = hostPort.IndexOf(':');
			host = colon == -1 ? hostPort : hostPort.Substring(0, colon);
			port = colon == -1 ? DEFAULT_PORT : Convert.ToInt32(hostPort.Substring(colon + 1));
			for (int i = 1; i < parts.Length; i++)
			{
				if (parts[i].StartsWith("maddr=", StringComparison.OrdinalIgnoreCase))
				{
					host = parts[i].Substring(6);
				}
			}
		}

		private void Run(string host, int port)
		{
			DateTime deadline = DateTime.Now.AddMilliseconds(Timeout);
			Socket_Response response = null;
			try
			{
				using (TcpClient client = new TcpClient())
				{
					IAsyncResult connecting = client.BeginConnect(host, port, null, null);
					if (connecting.AsyncWaitHandle.WaitOne(Timeout))
					{
						client.EndConnect(connecting);
						client.ReceiveTimeout = Math.Max(1, (int)(deadline - DateTime.Now).TotalMilliseconds);
						NetworkStream stream = client.GetStream();
						byte[] bytes = Encoding.ASCII.GetBytes(Format(Request));
						stream.Write(bytes, 0, bytes.Length);
						StreamReader reader = new StreamReader(stream, Encoding.ASCII);
						// Provisional responses are passed over until a final one arrives.
						do
						{
							response = ReadResponse(reader);
						}
						while (response != null && response.StatusCode < 200);
					}
				}
			}
			catch (Exception e)
			{
				MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "Socket_ClientTransaction: " + host + ":" + port + ": " + e.Message);
				response = null;
			}

			if (response == null)
			{
				TimeSpan left = deadline - DateTime.Now;
				if (left > TimeSpan.Zero)
				{
					Thread.Sleep(left);
				}
				response = ServerTimeout(Request);
			}

			ResponseReceivedEventHandler handler = ResponseReceived;
			if (handler != null)
			{
				handler(this, new Socket_ResponseReceivedEventArgs(this, response));
			}
		}

		private static string Format(Socket_Request request)
		{
			StringBuilder text = new StringBuilder();
			text.Append(request.Method).Append(' ').Append(request.RequestUri).Append(" SIP/2.0\r\n");
			foreach (Header header in request.AllHeaders)
			{
				text.Append(header.Type).Append(": ").Append(header.Value).Append("\r\n");
			}
			return text.Append("\r\n").ToString();
		}

		/// <returns>the next response on the stream, or null when it closed first</returns>
		private static Socket_Response ReadResponse(StreamReader reader)
		{
			string line = reader.ReadLine();
			if (line == null)
			{
				return null;
			}
			string[] statusLine = line.Split(' ');
			if (statusLine.Length < 2 || !statusLine[0].StartsWith("SIP/"))
			{
				return null;
			}
			Socket_Response response = new Socket_Response();
			response.StatusCode = Convert.ToInt32(statusLine[1]);
			StringBuilder content = new StringBuilder(line).Append("\r\n");
			int contentLength = 0;
			while (!string.IsNullOrEmpty(line = reader.ReadLine()))
			{
				content.Append(line).Append("\r\n");
				int colon = line.IndexOf(':');
				if (colon == -1)
				{
					continue;
				}
				Header header = new Header(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
				response.AllHeaders.Add(header);
				if (header.Type.ToLower() == "content-length")
				{
					contentLength = Convert.ToInt32(header.Value);
				}
			}
			content.Append("\r\n");
			char[] body = new char[contentLength];
			int read = 0;
			while (read < contentLength)
			{
				int n = reader.Read(body, read, contentLength - read);
				if (n <= 0)
				{
					break;
				}
				read += n;
			}
			response.Content = content.Append(body, 0, read).ToString();
			return response;
		}

		/// <summary>
		/// The 504 that stands for a missing answer; it carries the request's Call-ID and CSeq
		/// </summary>
		private static Socket_Response ServerTimeout(Socket_Request request)
		{
			Socket_Response response = new Socket_Response();
			response.StatusCode = 504;
			StringBuilder content = new StringBuilder("SIP/2.0 504 Server Time-out\r\n");
			foreach (Header.StandardHeaderType type in new Header.StandardHeaderType[] { Header.StandardHeaderType.CallId, Header.StandardHeaderType.CSeq })
			{
				Header header = request.AllHeaders.FindFirst(type);
				if (header != null)
				{
					response.AllHeaders.Add(header);
					content.Append(header.Type).Append(": ").Append(header.Value).Append("\r\n");
				}
			}
			response.Content = content.Append("\r\n").ToString();
			return response;
		}
	}
}
