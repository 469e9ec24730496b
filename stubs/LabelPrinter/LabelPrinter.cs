// Stand-in for a label printer (raw port 9100), which can't be had here: it writes each job
// that it gets to a file in its folder, job-1.zpl, job-2.zpl, ...
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LabelPrinter
{
	public class LabelPrinter
	{
		public static void Main(string[] args)
		{
			new LabelPrinter(int.Parse(args[0]), args[1]);
			Console.WriteLine("[printer] listening on 127.0.0.1:{0}, jobs in {1}", args[0], args[1]);
			Thread.Sleep(Timeout.Infinite);
		}

		public LabelPrinter(int port, string folder)
		{
			Directory.CreateDirectory(folder);
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(() =>
			{
				while (true)
				{
					using (var client = listener.AcceptTcpClient())
					{
						var job = Path.Combine(folder, "job-" + (Directory.GetFiles(folder).Length + 1) + ".zpl");
						using (var file = File.Create(job + ".part"))
							client.GetStream().CopyTo(file);
						File.Move(job + ".part", job);
						Console.WriteLine("[printer] {0}", job);
					}
				}
			}) { IsBackground = true }.Start();
		}
	}
}
