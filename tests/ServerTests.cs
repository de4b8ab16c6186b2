/*
 * Integration tests that start the built server as a child process, query it over HTTP on a
 * separate port per test, and click its tray menu and error box with xdotool. Each test instance
 * starts its own trayer, whose window the constructor waits for and Dispose kills. serve kills the
 * server even when an assertion throws, and ask retries until the port answers, so tests need not
 * wait for startup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace msgrConfigServer.Tests
{
	// Runs the built server with mono on xvfb-run's display, with trayer as the tray
	public class ServerTests : IDisposable
	{
		/// <summary>
		/// Four levels up from the test binary into the server's Debug output; it is the default
		/// working directory and the place the exe and MsgrConfig.xml are read from.
		/// </summary>
		static readonly string outDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/http-server/bin/Debug/net48"));
		Process tray = run("trayer", "--edge top --align left --widthtype pixel --width 200 --heighttype pixel --height 32");

		public ServerTests()
		{
			// timeout caps the synced search at 10 seconds, so a tray that never appears does not
			// hang the test.
			run("timeout", "10 xdotool search --sync --class trayer").WaitForExit();
		}

		public void Dispose()
		{
			tray.Kill();
		}

		static Process run(string program, string args, string dir = null)
		{
			ProcessStartInfo info = new ProcessStartInfo(program, args);
			info.WorkingDirectory = dir ?? outDir;
			info.RedirectStandardOutput = true;
			return Process.Start(info);
		}

		// Starts the server in dir on port, and ends it after the test
		static void serve(int port, string dir, Action<Process> test)
		{
			using (Process server = run("mono", Path.Combine(outDir, "msgrConfigServer.exe") + " " + port, dir))
			{
				try
				{
					test(server);
				}
				finally
				{
					server.Kill();
				}
			}
		}

		// Asks until the port answers; a POST when there is a body
		static string ask(int port, string body = null)
		{
			HttpClient client = new HttpClient();
			client.Timeout = TimeSpan.FromSeconds(10);
			string url = "http://127.0.0.1:" + port + "/";
			// After 100 refused attempts the filter stops matching and the exception reaches the
			// test.
			for(int i = 0; ; i++)
			{
				try
				{
					// .Result wraps request failures in AggregateException, which the filter below
					// unwraps.
					return (body == null ? client.GetStringAsync(url) : client.PostAsync(url, new StringContent(body)).Result.Content.ReadAsStringAsync()).Result;
				}
				catch (AggregateException ex) when (ex.InnerException is HttpRequestException && i < 100)
				{
					Thread.Sleep(200);
				}
			}
		}

		static string config()
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(outDir, "MsgrConfig.xml"));
			// The expected text is the document as XmlDocument writes it, not the raw file bytes.
			return doc.OuterXml;
		}

		static void endedWell(Process server)
		{
			// Exit code 0 is required, so a crash fails the test.
			Assert.True(server.WaitForExit(20000), "server still running");
			Assert.Equal(0, server.ExitCode);
		}

		[Fact]
		public void GetAnswersThePlainConfig()
		{
			serve(8181, outDir, server =>
				Assert.Equal(@"<?xml version=""1.0"" encoding=""utf-8""?> " + config() + "\r\n\r\n", ask(8181)));
		}

		[Fact]
		public void PostAnswersTheConfigInASoapEnvelope()
		{
			serve(8182, outDir, server =>
			{
				string body = ask(8182, "<GetClientConfig/>");
				Assert.StartsWith(@"<?xml version=""1.0"" encoding=""utf-8"" ?> <soap:Envelope ", body);
				Assert.Contains(@"<GetClientConfigResponse xmlns=""http://www.msn.com/webservices/Messenger/Client""><GetClientConfigResult><![CDATA[" + config() + "]]></GetClientConfigResult>", body);
			});
		}

		[Fact]
		public void StopServiceInTheTrayEndsTheServer()
		{
			serve(8183, outDir, server =>
			{
				ask(8183);
				// Right click the icon, then click the first menu item, until it ends
				for(int i = 0; i < 5 && !server.HasExited; i++)
				{
					// Right click at 13,16 in the 200 by 32 tray, then left click 40 right and 12
					// down from there.
					run("xdotool", "mousemove 13 16 click 3 sleep 1 mousemove_relative 40 12 click 1").WaitForExit();
					server.WaitForExit(2000);
				}
				endedWell(server);
				// Once the server has ended, its port must refuse connections.
				Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 8183));
			});
		}

		[Fact]
		public void ErrorBoxOkEndsTheServer()
		{
			// A new empty directory has no MsgrConfig.xml, which should raise the error box.
			serve(8184, Directory.CreateTempSubdirectory().FullName, server =>
			{
				// The request runs in the background because it may not return while the box is
				// open.
				Task.Run(() => ask(8184));
				run("timeout", "20 xdotool search --sync --name \"Messenger Config Server Error\" windowfocus --sync key Return").WaitForExit();
				endedWell(server);
			});
		}
	}
}
