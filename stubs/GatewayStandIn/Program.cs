// Stand-in for the gateway and media server (they can't be had here): the console program that runs it.
using System;
using System.Threading;

namespace VALMEBEX.BelneLio.StandIn
{
	/// <summary>
	/// Runs the gateway and media server stand-in: <c>GatewayStandIn.exe PORT SECRET [LOGLEVEL]</c>,
	/// listening on http://127.0.0.1:PORT/ until Ctrl+C (or until killed).
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port;
			if (args.Length < 2 || !int.TryParse(args[0], out port) || port <= 0 || port > 65535 || args[1].Length == 0)
			{
				Console.Error.WriteLine("usage: GatewayStandIn.exe PORT SECRET [verbose|debug|info|warn|error]");
				return 2;
			}

			var level = LogLevel.Info;
			if (args.Length > 2)
			{
				LogLevel parsed;
				if (!Enum.TryParse<LogLevel>(args[2], true, out parsed))
				{
					Console.Error.WriteLine("unknown log level: " + args[2]);
					return 2;
				}
				level = parsed;
			}
			Log.DefaultLogLevel = level;
			Log.RegisterProvider(new ConsoleLogProvider(level));

			var standIn = new GatewayStandIn();
			try
			{
				standIn.Start(port, args[1]);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("could not start: " + ex.Message);
				return 1;
			}

			using (var stop = new ManualResetEvent(false))
			{
				Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
				{
					e.Cancel = true;
					stop.Set();
				};
				stop.WaitOne();
			}

			standIn.Stop();
			return 0;
		}
	}
}
