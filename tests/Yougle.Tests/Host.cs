using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;
using Microsoft.Win32;
using Xunit;
using YougleVista;

namespace Yougle.Tests
{
	// The add-in's tests share one host, one web stand-in and the add-in's folders: they run
	// one at a time, and the web stand-in stops after the last.
	[CollectionDefinition("Add-in")]
	public class AddInCollection : ICollectionFixture<AddInCollection>, IDisposable
	{
		public void Dispose()
		{
			Host.Stop();
		}
	}

	// Runs the add-in the way the start command does: the web stand-in as its own process
	// (reached through http_proxy), the add-in's folders and InstallLocation set up, and each
	// launch through the host stand-in's Main on its own thread.
	public static class Host
	{
		public static readonly string Top = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../"));
		public static readonly string Bin = Top + "bin/";
		public static readonly string AddIn = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/IxsaTo/Yougle Vista/";
		public static readonly string Sources = AddIn + "Sources/";
		public static readonly string WebRoot = Path.Combine(Path.GetTempPath(), "yougle-web-" + Process.GetCurrentProcess().Id) + "/";
		static readonly List<string> requests = new List<string>();
		static readonly StringBuilder output = new StringBuilder();
		static Process web;
		static Thread host;

		static Host()
		{
			if (Directory.Exists(AddIn))
				Directory.Delete(AddIn, true);
			Directory.CreateDirectory(Sources);
			File.Copy(Bin + "Soapbox.dll", Sources + "Soapbox.dll");
			Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IxsaTo\Yougle Vista", "InstallLocation", Bin);

			Copy(Top + "stubs/WebServer/sample/", WebRoot);
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			web = new Process();
			web.StartInfo = new ProcessStartInfo("mono", "\"" + Bin + "WebServer.exe\" \"" + WebRoot + "\" " + port);
			web.StartInfo.UseShellExecute = false;
			web.StartInfo.RedirectStandardOutput = true;
			List<string> printed = requests; // the handler must not wait for this type's initializer
			web.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) { lock (printed) if (e.Data != null) printed.Add(e.Data); };
			web.Start();
			web.BeginOutputReadLine();
			WaitFor(() => Requests().Count > 0);
			Console.SetOut(new Capture());
			Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port + "/");
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port + "/");
		}

		public static void Stop()
		{
			StopDownloaders();
			web.Kill();
			Directory.Delete(WebRoot, true);
		}

		static void Copy(string from, string to)
		{
			foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
				Directory.CreateDirectory(to + dir.Substring(from.Length));
			foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
				File.Copy(file, to + file.Substring(from.Length), true);
		}

		class Capture : TextWriter
		{
			public override Encoding Encoding { get { return Encoding.UTF8; } }
			public override void Write(char value) { lock (output) output.Append(value); }
			public override void Write(string value) { lock (output) output.Append(value); }
		}

		// What the stand-ins printed: pages, dialogs, playback.
		public static string Output()
		{
			lock (output)
				return output.ToString();
		}

		// What the web stand-in was asked for since the last launch.
		public static List<string> Requests()
		{
			lock (requests)
				return new List<string>(requests);
		}

		// Adds a file to the web stand-in's folder: <host>/<path>.
		public static void Serve(string hostAndPath, byte[] content)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(WebRoot + hostAndPath));
			File.WriteAllBytes(WebRoot + hostAndPath, content);
		}

		public static void Serve(string hostAndPath, string content)
		{
			Serve(hostAndPath, Encoding.UTF8.GetBytes(content));
		}

		// A proxy that serves the web stand-in's files itself, with no content type, but resets the
		// connection halfway through any file whose path ends with `dropped`, as a connection that
		// drops does. Returns its address.
		public static string DroppingProxy(string dropped)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			new Thread(() =>
			{
				while (true)
				{
					Socket client = listener.AcceptSocket();
					using (NetworkStream stream = new NetworkStream(client))
					{
						StreamReader reader = new StreamReader(stream, Encoding.ASCII);
						Uri url = new Uri(reader.ReadLine().Split(' ')[1]);
						while (reader.ReadLine() != "") { }
						string file = WebRoot + url.Host + Uri.UnescapeDataString(url.AbsolutePath);
						byte[] content = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
						byte[] head = Encoding.ASCII.GetBytes((File.Exists(file) ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found")
							+ "\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\nProxy-Connection: close\r\n\r\n");
						stream.Write(head, 0, head.Length);
						bool drop = file.EndsWith(dropped);
						stream.Write(content, 0, drop ? content.Length / 2 : content.Length);
						Thread.Sleep(200);
						if (drop)
							client.LingerState = new LingerOption(true, 0);
					}
					client.Close();
				}
			}) { IsBackground = true }.Start();
			return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
		}

		// The downloader as its users start it: from InstallLocation, under mono, by default with
		// the web stand-in as its proxy.
		public static Process StartDownloader(string proxy = null)
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Bin + "Yougle Video Downloader.exe\"");
			start.UseShellExecute = false;
			if (proxy != null)
				start.EnvironmentVariables["http_proxy"] = proxy;
			return Process.Start(start);
		}

		public static bool DownloaderListening()
		{
			try
			{
				new TcpClient("127.0.0.1", 8092).Close();
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}

		public static void StopDownloaders()
		{
			Process.Start("pkill", "-f \"Yougle Video Downloader.exe\"").WaitForExit();
			WaitFor(() => !DownloaderListening());
		}

		public static void InstallTestSources()
		{
			File.Copy(Top + "tests/TestSources/bin/TestSources.dll", Sources + "TestSources.dll", true);
		}

		public static void WaitFor(Func<bool> condition)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition())
			{
				Assert.True(watch.ElapsedMilliseconds < 30000, "timed out");
				Thread.Sleep(100);
			}
		}

		// Runs a call on the application thread, as a page would, and waits for it.
		public static T OnApp<T>(Func<T> call)
		{
			T result = default(T);
			Exception error = null;
			ManualResetEvent done = new ManualResetEvent(false);
			Application.DeferredInvoke(delegate
			{
				try { result = call(); }
				catch (Exception e) { error = e; }
				done.Set();
			});
			Assert.True(done.WaitOne(30000), "application thread busy");
			if (error != null)
				throw new Exception("on the application thread", error);
			return result;
		}

		public static void OnApp(Action call)
		{
			OnApp(() => { call(); return 0; });
		}

		public static void WaitOnApp(Func<bool> condition)
		{
			WaitFor(() => OnApp(condition));
		}

		// A new launch, as Media Center starts the add-in in a new process, so the add-in's
		// statics start empty (the log stays open); the environment is set up before the
		// add-in is launched.
		public static YougleInterface Launch(string context, Action<MediaCenterEnvironment> setup = null)
		{
			if (host != null)
				Close();
			foreach (FieldInfo field in typeof(YougleInterface).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
				if (!field.IsLiteral && field.Name != "LogFile")
					field.SetValue(null, null);
			lock (requests)
				requests.Clear();
			Application.DeferredInvoke(delegate { if (setup != null) setup(AddInHost.Current.MediaCenterEnvironment); });
			host = new Thread(() => MediaCenterHost.Program.Main(new string[] { context }));
			host.SetApartmentState(ApartmentState.STA);
			host.Start();
			WaitFor(() => YougleInterface.Active != null);
			YougleInterface iface = YougleInterface.Active;
			WaitOnApp(() => iface.Providers.Options != null);
			return iface;
		}

		public static void Close()
		{
			OnApp(() => YougleInterface.Active.Close());
			Assert.True(host.Join(30000), "host still running");
			host = null;
		}

		public static List<string> Providers(YougleInterface iface)
		{
			return OnApp(() =>
			{
				List<string> names = new List<string>();
				foreach (YougleSourceObject S in iface.Providers.Options)
					names.Add(S.Name);
				return names;
			});
		}

		// Chooses a source by name and opens it, as the source list page does.
		public static void Open(YougleInterface iface, string name)
		{
			OnApp(() =>
			{
				foreach (YougleSourceObject S in iface.Providers.Options)
					if (S.Name == name)
						iface.Providers.Chosen = S;
				iface.LoadNewSource();
			});
		}

		public static List<string> Movies(YougleInterface iface)
		{
			return OnApp(() =>
			{
				List<string> names = new List<string>();
				foreach (YougleMovieObject M in iface.Movies.Options)
					names.Add(M.Name);
				return names;
			});
		}

		// The texts offered at one level of the filter list.
		public static List<string> Level(YougleInterface iface, int level)
		{
			return OnApp(() =>
			{
				List<string> texts = new List<string>();
				foreach (object V in ((YougleSubFilter)iface.SubFilters.Options[level]).Values.Options)
					texts.Add(V is YougleFilterValue ? ((YougleFilterValue)V).Text : V.ToString());
				return texts;
			});
		}

		// Chooses a value at one level and clicks it, as the filter page does.
		public static void Pick(YougleInterface iface, int level, string text)
		{
			OnApp(() =>
			{
				iface.SubFilters.ChosenIndex = level;
				Choice values = ((YougleSubFilter)iface.SubFilters.Options[level]).Values;
				foreach (object V in values.Options)
					if (V is YougleFilterValue && ((YougleFilterValue)V).Text == text)
					{
						values.Chosen = V;
						break;
					}
				iface.SubFilterClick();
			});
		}
	}
}
