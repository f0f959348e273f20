// Stand-in for the video catalogue (edge3.catalog.video.msn.com) and the maker's site
// (www.ixsato.example): a small HTTP server on 127.0.0.1 that the add-in's web requests reach
// through the http_proxy setting. It serves <folder>/<host>/<path> (query ignored, a POST
// answered like a GET), prints each request's full URL, and answers 404 for a missing file.
// Files go out in 64 KiB blocks at about 3 MB/s, the pace of a remote host, so that a
// download shows its progress.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WebServer
{
	public static class Program
	{
		static string Root;

		static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ ".aspx", "text/xml" }, { ".php", "text/xml" }, { ".xml", "text/xml" },
			{ ".version", "text/plain" }, { ".txt", "text/plain" }, { ".html", "text/html" },
			{ ".avi", "video/x-msvideo" }, { ".mp4", "video/mp4" }, { ".mov", "video/quicktime" },
			{ ".mpg", "video/mpeg" }, { ".flv", "video/flv" },
			{ ".jpg", "image/jpeg" }, { ".gif", "image/gif" }, { ".png", "image/png" },
		};

		// WebServer <folder> [port]
		public static void Main(string[] args)
		{
			Root = args[0];
			int port = args.Length > 1 ? int.Parse(args[1]) : 8093;
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("Serving " + Root + " on 127.0.0.1:" + port);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(Serve).Start(client);
			}
		}

		static void Serve(object state)
		{
			using (TcpClient client = (TcpClient)state)
			{
				try
				{
					NetworkStream stream = client.GetStream();
					string[] request = ReadLine(stream).Split(' ');
					string host = "";
					int length = 0;
					for (string header = ReadLine(stream); header != ""; header = ReadLine(stream))
					{
						int colon = header.IndexOf(':');
						if (colon == -1)
							continue;
						string name = header.Substring(0, colon).Trim().ToLower();
						if (name == "host")
							host = header.Substring(colon + 1).Trim();
						if (name == "content-length")
							length = int.Parse(header.Substring(colon + 1).Trim());
					}
					for (int i = 0; i < length; i++)
						stream.ReadByte();

					Uri url = request[1].StartsWith("http://") ? new Uri(request[1]) : new Uri("http://" + host + request[1]);
					Console.WriteLine(request[0] + " " + url.AbsoluteUri);
					string file = Path.Combine(Path.Combine(Root, url.Host), Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/'));
					if (!File.Exists(file))
					{
						Send(stream, "404 Not Found", "text/plain", 0);
						return;
					}
					string type;
					if (!Types.TryGetValue(Path.GetExtension(file), out type))
						type = "application/octet-stream";
					using (FileStream content = File.OpenRead(file))
					{
						Send(stream, "200 OK", type, content.Length);
						byte[] block = new byte[65536];
						for (int n = content.Read(block, 0, block.Length); n > 0; n = content.Read(block, 0, block.Length))
						{
							stream.Write(block, 0, n);
							if (n == block.Length)
								Thread.Sleep(20);
						}
					}
				}
				catch (IOException)
				{
					// The client went away.
				}
			}
		}

		static void Send(Stream stream, string status, string type, long length)
		{
			byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + length + "\r\nConnection: close\r\n\r\n");
			stream.Write(head, 0, head.Length);
		}

		static string ReadLine(Stream stream)
		{
			StringBuilder line = new StringBuilder();
			for (int c = stream.ReadByte(); c != -1 && c != '\n'; c = stream.ReadByte())
			{
				if (c != '\r')
					line.Append((char)c);
			}
			return line.ToString();
		}
	}
}
