/*
 * Command-line demo that picks the daytime, finger, gopher or POP client named by the first
 * argument and prints what its end events carry. It connects to the host given as the second
 * argument, runs the query or POP commands, then disconnects. All four branches go through
 * Connect, and Main returns 1 whenever Connect reports no EndConnect.
 */
using System;
using Selrivel.IPVSuite.BaseProtocol;
using Selrivel.IPVSuite.DayTime;
using Selrivel.IPVSuite.Finger;
using Selrivel.IPVSuite.Gopher;
using Selrivel.IPVSuite.Pop;

namespace Selrivel.IPVSuite.Example
{
	/// <summary>
	/// Runs one client of the library synchronously against HOST and prints what its events carry.
	/// </summary>
	class Program
	{
		/// <summary>
		/// Set only by the EndConnect handler that Connect adds, and never cleared; each run
		/// connects a single client.
		/// </summary>
		static bool _Connected = false;

		static int Main(string[] args)
		{
			// POP needs service, host, user and password: "pop host alice secret" has length 4 and
			// passes, while "pop host alice" prints the usage.
			if(args.Length < 2 || (args[0] == "pop" && args.Length < 4))
			{
				Console.WriteLine("usage: daytime HOST | finger HOST [QUERY] | gopher HOST [SELECTOR]");
				Console.WriteLine("       pop HOST USER PASSWORD [retrieve N | delete N | reset]...");
				return 1;
			}

			string host = args[1];

			switch(args[0])
			{
				case "daytime":
					DayTimeCore dayTime = new DayTimeCore();
					// Write rather than WriteLine, because the event text keeps the server's own
					// line end.
					dayTime.EndGetTime += (sender, e) => Console.Write(e.Time);
					if(!Connect(dayTime, host))
						return 1;
					dayTime.GetTime();
					dayTime.Disconnect();
					break;

				case "finger":
					FingerCore finger = new FingerCore();
					finger.EndSendQuery += (sender, e) => Console.Write(e.QueryInfo);
					if(!Connect(finger, host))
						return 1;
					if(args.Length > 2)
						finger.SendQuery(args[2]);
					else
						finger.SendQuery();
					finger.Disconnect();
					break;

				case "gopher":
					GopherCore gopher = new GopherCore();
					gopher.EndSendQuery += (sender, e) => Console.Write(e.QueryInfo);
					if(!Connect(gopher, host))
						return 1;
					if(args.Length > 2)
						gopher.SendQuery(args[2]);
					else
						gopher.SendQuery();
					gopher.Disconnect();
					break;

				case "pop":
					PopCore pop = new PopCore();
					pop.User = args[2];
					pop.Password = args[3];
					// Added before Connect adds its own EndConnect handler, so a successful login
					// runs both handlers. The counts come from the client after its login.
					pop.EndConnect += (sender, e) => Console.WriteLine("messages: " + pop.MessageCount + ", total size: " + pop.TotalSize);
					pop.EndRetrieve += (sender, e) => Console.Write(e.MessageHeaders + e.MessageText);
					pop.EndDelete += (sender, e) => Console.WriteLine("deleted; messages: " + e.MessageCount + ", total size: " + e.TotalSize);
					pop.EndReset += (sender, e) => Console.WriteLine("reset");
					if(!Connect(pop, host))
						return 1;
					// Commands start after the password. For retrieve and delete, ++i consumes the
					// next argument as the message number, and unrecognised words are skipped.
					for(int i = 4; i < args.Length; i++)
					{
						if(args[i] == "retrieve")
							pop.Retrieve(Convert.ToInt32(args[++i]));
						else if(args[i] == "delete")
							pop.Delete(Convert.ToInt32(args[++i]));
						else if(args[i] == "reset")
							pop.Reset();
					}
					pop.Disconnect();
					break;

				default:
					Console.WriteLine("unknown service: " + args[0]);
					return 1;
			}

			return 0;
		}

		/// <summary>
		/// Hooks the client's Error event and connects; EndConnect tells whether it succeeded.
		/// </summary>
		static bool Connect(BaseProtocolCore client, string host)
		{
			client.Error += (sender, e) => Console.WriteLine("error: " + e.ErrorMessage);
			client.EndConnect += (sender, e) => _Connected = true;
			client.Connect(host);
			// Read as soon as Connect returns, so it shows success only if EndConnect was raised
			// inside that call, as happens in synchronous communication.
			return _Connected;
		}
	}
}
