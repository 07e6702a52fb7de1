using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Selrivel.IPVSuite.Tests
{
	/// <summary>
	/// A scripted line server on 127.0.0.1 for the tests. For each connection it writes the greeting,
	/// then records every line the client sends, line end included, and answers it with the script's
	/// reply to the line without its end, each in one write. Without a script it closes the connection
	/// after the greeting, and with closeAfterReply after the first reply, as the daytime, finger and
	/// gopher servers do. A client that stays silent for 5 seconds is disconnected, so no read waits
	/// for ever.
	/// </summary>
	sealed class ScriptedServer : IDisposable
	{
		readonly TcpListener _Listener = new TcpListener(IPAddress.Loopback, 0);

		readonly string _Greeting;

		readonly Func<string, string> _Script;

		readonly bool _CloseAfterReply;

		public readonly List<string> Received = new List<string>();

		public ScriptedServer(string greeting, Func<string, string> script, bool closeAfterReply)
		{
			_Greeting = greeting;
			_Script = script;
			_CloseAfterReply = closeAfterReply;
			_Listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public int Port
		{ get { return ((IPEndPoint)_Listener.LocalEndpoint).Port; } }

		void Serve()
		{
			try
			{
				while(true)
				{
					using(TcpClient client = _Listener.AcceptTcpClient())
					{
						NetworkStream stream = client.GetStream();
						stream.ReadTimeout = 5000;
						Write(stream, _Greeting);
						StreamReader reader = new StreamReader(stream, Encoding.ASCII);
						string line;
						while(_Script != null && (line = ReadLine(reader)) != null)
						{
							lock(Received)
								Received.Add(line);
							Write(stream, _Script(line.TrimEnd('\r', '\n')));
							if(_CloseAfterReply)
								break;
						}
					}
				}
			}
			catch(Exception)
			{
				// the listener was stopped
			}
		}

		static string ReadLine(StreamReader reader)
		{
			StringBuilder line = new StringBuilder();
			try
			{
				for(int c = reader.Read(); c != -1; c = reader.Read())
				{
					line.Append((char)c);
					if(c == '\n')
						return line.ToString();
				}
			}
			catch(IOException)
			{
			}
			return null;
		}

		static void Write(NetworkStream stream, string text)
		{
			if(text != null)
			{
				byte[] bytes = Encoding.ASCII.GetBytes(text);
				stream.Write(bytes, 0, bytes.Length);
			}
		}

		public void Dispose()
		{
			_Listener.Stop();
		}
	}
}
