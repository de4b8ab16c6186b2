/*
 * Serves MsgrConfig.xml over HTTP on the loopback address, with a tray icon whose menu stops the
 * process. Main builds the icon, starts a worker thread that accepts connections, and runs the
 * message loop. POST requests get the XML inside a SOAP envelope, and other requests get it bare.
 * Both the worker's exit and the menu end in quit.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Reflection;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;

namespace msgrConfigServer
{
	class Program
	{
		static TcpListener listener;
		static NotifyIcon aWayToCloseMe;
		static SynchronizationContext iconThread;
		
		[STAThread]
		public static void Main(string[] args)
		{
			// The optional first argument must parse as a short, so a port above 32767 throws
			// before the icon is shown.
			short port = 80;
			if(args.Length > 0)
			{
				port = short.Parse(args[0]);
			}
						
			MenuItem icoExit = new MenuItem();
			icoExit.Index = 0;
			icoExit.Text = "S&top service";
			icoExit.Click += new EventHandler(quit);
			
			ContextMenu rightMeOnClick = new ContextMenu();
			rightMeOnClick.MenuItems.Add(icoExit);
			
			// Initialice the system tray icon
			aWayToCloseMe = new NotifyIcon();
			aWayToCloseMe.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
			aWayToCloseMe.ContextMenu = rightMeOnClick;
			aWayToCloseMe.Text = "Messenger Config Server is running";
			aWayToCloseMe.Visible = true;
			// Created on the main thread before Application.Run, so the worker can later run quit
			// on this thread's message loop.
			iconThread = new WindowsFormsSynchronizationContext();
			
			listener = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
			Thread serviceThr = new Thread(new ThreadStart(httpService));
			serviceThr.Start();
			Application.Run();
		}
		
		private static void httpService()
		{
			// Start listening on the configured port
			listener.Start();
			
			try
			{
				while(true)
				{
					//Get Client connection
					TcpClient client = listener.AcceptTcpClient();
					
					//Read Stream of info
					byte[] Receive = new byte[10 * 1024];
					// A single Receive of at most 10240 bytes, and only this first chunk is
					// inspected.
					int bytesRead = client.Client.Receive(Receive, 0, Receive.Length, SocketFlags.None, out _);
					string clientReq = Encoding.UTF8.GetString(Receive, 0, bytesRead);
					bool isPlain = !clientReq.StartsWith("POST", StringComparison.Ordinal);
					Console.WriteLine("Got Request:\r\n" + clientReq);
			
					// Load Config
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					// The path is relative to the working directory, and the file is reread on
					// every request, so edits apply without a restart.
					doc.Load("MsgrConfig.xml");
					// The Content-Length below is this body's UTF-8 byte count plus 4 for the
					// trailing blank line, so a 500-byte body is declared as 504.
					string respbody = isPlain ? @"<?xml version=""1.0"" encoding=""utf-8""?> " + doc.OuterXml : @"<?xml version=""1.0"" encoding=""utf-8"" ?> <soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""><soap:Body><GetClientConfigResponse xmlns=""http://www.msn.com/webservices/Messenger/Client""><GetClientConfigResult><![CDATA[" + doc.OuterXml + @"]]></GetClientConfigResult></GetClientConfigResponse></soap:Body></soap:Envelope>";
					
					// Set HTTP Response Info
					byte [] sendData = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\n" +
						"Content-Length: " + (Encoding.UTF8.GetByteCount(respbody) + 4) + "\r\n" +
						 "Content-Type: text/xml;charset=UTF-8\r\n" +
						 "Connection: close\r\n\r\n" + respbody + "\r\n\r\n");
			
					// And send body to client
					client.Client.Send(sendData, 0, sendData.Length, SocketFlags.None, out _);
					// Clients are handled one at a time, so each one delays the next by at least a
					// second.
					Thread.Sleep(1000);
					client.Close();
				}
			}
			catch (Exception ex)
			{ 
				// Any exception ends the accept loop for good, and finally then shuts the process
				// down.
				MessageBox.Show(ex.Message, "Messenger Config Server Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				// Remove System tray icon, on the thread that owns it
				iconThread.Send(delegate { quit(null, null); }, null);
			}
		}
		
		// Method for close icon and listener, triggered by quit (right click)	
		private static void quit(Object Sender, EventArgs e)
		{
			aWayToCloseMe.Visible = false;
			listener.Stop();			
			System.Environment.Exit( 0 );
		}
	}
}
