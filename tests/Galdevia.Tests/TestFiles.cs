using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Galdevia.MCM.Shared;
using Xunit;

// Every part shares ConfigurationData's static settings and the files beside the programs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galdevia.Tests
{
	/// <summary>
	/// The files that the programs keep beside themselves: here the test's own bin folder.
	/// </summary>
	static class TestFiles
	{
		public static string PathOf(string name)
		{
			return Path.Combine(Path.GetDirectoryName(typeof(ConfigurationData).Assembly.Location), name);
		}

		/// <summary>
		/// A read of MCM.ini that failed keeps the file open until it is collected.
		/// </summary>
		public static void ReleaseFiles()
		{
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		/// <summary>Writes MCM.ini with these settings and an [MCM Log] section</summary>
		public static void WriteIni(params string[] lines)
		{
			ReleaseFiles();
			File.WriteAllText(PathOf("MCM.ini"), "[MCM Configuration]\n" + string.Join("\n", lines) + "\n\n[MCM Log]\nlogLevel=3\nlogSize=16\ndnFilter=\n");
		}

		public static string[] WrittenIni()
		{
			return File.ReadAllLines(PathOf("MCM.ini"));
		}

		public static void Delete(params string[] names)
		{
			foreach (string name in names)
			{
				File.Delete(PathOf(name));
			}
		}

		/// <summary>An AD cache file as ADCache.renew writes it, with one user</summary>
		public static void WriteADCache()
		{
			string header = "msRTCSIP-PrimaryUserAddress\0\t\0msRTCSIP-Line\0\t\0msRTCSIP-Line\0\t\0msRTCSIP-Line=tel:*;ext\0\t\0telephoneNumber\0\t\0displayName\0givenName\0sn\0msRTCSIP-OptionFlags\0\n";
			string user = "sip:ann@example.test\0tel:+15550100;ext=100\0tel:+15550100;ext=100\0100\0+15550100\0Ann Lee\0Ann\0Lee\0256\0\n";
			// A new file: the caches loaded before keep the old one open.
			Delete("ADCache.db");
			File.WriteAllBytes(PathOf("ADCache.db"), Encoding.ASCII.GetBytes(header + user));
		}

		public static bool WaitFor(Func<bool> condition, int milliseconds)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (!condition())
			{
				if (DateTime.Now > end)
					return false;
				Thread.Sleep(50);
			}
			return true;
		}

		public static string ExchangeValue(int index)
		{
			ExchangeData reader = new ExchangeData(true, null);
			reader.Refresh();
			return reader.getValue(index);
		}
	}

	/// <summary>
	/// A SIP server on 127.0.0.1 that answers every request with one status, copying its
	/// Call-ID and CSeq.
	/// </summary>
	class SipServer : IDisposable
	{
		private TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		private int status;
		private string extraHeaders;
		public List<string> RequestLines = new List<string>();

		public SipServer(int status, string extraHeaders)
		{
			this.status = status;
			this.extraHeaders = extraHeaders;
			listener.Start();
			Thread thread = new Thread(Serve);
			thread.IsBackground = true;
			thread.Start();
		}

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		private void Serve()
		{
			try
			{
				while (true)
				{
					using (TcpClient client = listener.AcceptTcpClient())
					{
						NetworkStream stream = client.GetStream();
						StreamReader reader = new StreamReader(stream, Encoding.ASCII);
						StringBuilder headers = new StringBuilder();
						string line = reader.ReadLine();
						lock (RequestLines)
							RequestLines.Add(line);
						while (!string.IsNullOrEmpty(line = reader.ReadLine()))
						{
							if (line.StartsWith("Call-ID:") || line.StartsWith("CSeq:"))
								headers.Append(line).Append("\r\n");
						}
						byte[] response = Encoding.ASCII.GetBytes("SIP/2.0 " + status + " Answer\r\n" + headers + extraHeaders + "Content-Length: 0\r\n\r\n");
						stream.Write(response, 0, response.Length);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}
}
