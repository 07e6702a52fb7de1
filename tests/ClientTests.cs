/*
 * Drives the daytime, finger, gopher and base clients against a ScriptedServer on the loopback
 * address and checks their end, debug, transfer and error events. Hook routes every client's Error
 * event into _Errors, so most tests end by asserting that no error was reported. Several tests
 * reconnect a client, or create a new one, because the server closes after its first reply.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Selrivel.IPVSuite.BaseProtocol;
using Selrivel.IPVSuite.DayTime;
using Selrivel.IPVSuite.Finger;
using Selrivel.IPVSuite.Gopher;
using Xunit;

namespace Selrivel.IPVSuite.Tests
{
	public class ClientTests
	{
		/// <summary>
		/// The reply has several lines, so the asserts show that the whole reply is kept, not just
		/// its first line.
		/// </summary>
		const string Plan = "Login: alice\r\nPlan:\r\nWorking on the IPV suite plan\r\n";

		/// <summary>
		/// Tab-separated menu lines ending in a "." line; the test expects this text back unparsed.
		/// </summary>
		const string Menu = "0About this server\tabout.txt\tlocalhost\t70\r\n1Docs\t/docs\tlocalhost\t70\r\n.\r\n";

		/// <summary>
		/// xUnit builds a new test class instance per test, so this list starts empty in each one.
		/// </summary>
		readonly List<string> _Errors = new List<string>();

		/// <summary>
		/// Generic, so the caller keeps the concrete client type and can still reach its own
		/// events.
		/// </summary>
		T Hook<T>(T client) where T : BaseProtocolCore
		{
			client.Error += (sender, e) => _Errors.Add(e.ErrorMessage);
			return client;
		}

		[Fact]
		public void DayTimeGetTimeRaisesEndGetTimeWithTheServersLine()
		{
			// The greeting alone, with no script: the server writes the time on accept and closes
			// without reading a command.
			using(ScriptedServer server = new ScriptedServer("Sun Dec 13 13:42:04 2026\r\n", null, true))
			{
				DayTimeCore dayTime = Hook(new DayTimeCore());
				string time = null;
				dayTime.EndGetTime += (sender, e) => time = e.Time;
				dayTime.Connect("127.0.0.1", server.Port);
				dayTime.GetTime();

				Assert.Equal("Sun Dec 13 13:42:04 2026\r\n", time);
				Assert.Equal(time, dayTime.Time);
				Assert.Empty(_Errors);
			}
		}

		[Fact]
		public void FingerSendQuerySendsTheQueryLineAndReturnsTheReply()
		{
			// Closes after one reply, so each connection serves only one query; this is why a
			// second client connects for the empty query.
			using(ScriptedServer server = new ScriptedServer(null, line => line == "alice" ? Plan : "No one logged on.\r\n", true))
			{
				FingerCore finger = Hook(new FingerCore());
				string info = null;
				finger.EndSendQuery += (sender, e) => info = e.QueryInfo;
				finger.Connect("127.0.0.1", server.Port);
				finger.SendQuery("alice");

				Assert.Equal(Plan, info);
				Assert.Equal(Plan, finger.QueryInfo);

				finger = Hook(new FingerCore());
				finger.EndSendQuery += (sender, e) => info = e.QueryInfo;
				finger.Connect("127.0.0.1", server.Port);
				finger.SendQuery();

				Assert.Equal("No one logged on.\r\n", info);
				// The empty query reaches the server as a bare "\r\n", after the first query's
				// line.
				Assert.Equal(new[] { "alice\r\n", "\r\n" }, server.Received);
				Assert.Empty(_Errors);
			}
		}

		[Fact]
		public void GopherSendQuerySendsTheSelectorAndReturnsTheRawMenu()
		{
			using(ScriptedServer server = new ScriptedServer(null, line => line == "/docs" ? Menu : "3Not found\r\n.\r\n", true))
			{
				GopherCore gopher = Hook(new GopherCore());
				string info = null;
				gopher.EndSendQuery += (sender, e) => info = e.QueryInfo;
				gopher.Connect("127.0.0.1", server.Port);
				gopher.SendQuery("/docs");

				Assert.Equal(Menu, info);
				Assert.Equal(Menu, gopher.QueryInfo);
				Assert.Equal(new[] { "/docs\r\n" }, server.Received);
				Assert.Empty(_Errors);
			}
		}

		[Fact]
		public void TimeoutInMillisecondsWaitsForALateReplyAndEndsItWhenTheServerStaysOpen()
		{
			// The server replies after 300 ms and keeps the connection open, so the read cannot
			// end on close. The test expects a 1000 ms timeout to outlast the delay and then end
			// the query.
			using(ScriptedServer server = new ScriptedServer(null, line => { Thread.Sleep(300); return Plan; }, false))
			{
				FingerCore finger = Hook(new FingerCore());
				finger.Timeout = 1000;
				ManualResetEvent ended = new ManualResetEvent(false);
				finger.EndSendQuery += (sender, e) => ended.Set();
				finger.Connect("127.0.0.1", server.Port);
				// Switched only after Connect, so the connect stays synchronous and only the query
				// runs asynchronously.
				finger.Communication = BaseProtocolCore.Communications.Asynchronous;
				finger.SendQuery("alice");

				Assert.True(ended.WaitOne(10000));
				Assert.Equal(Plan, finger.QueryInfo);
				Assert.Empty(_Errors);
			}
		}

		[Fact]
		public void DisconnectRaisesEndDisconnect()
		{
			using(ScriptedServer server = new ScriptedServer("time\r\n", null, true))
			{
				BaseProtocolCore client = Hook(new BaseProtocolCore());
				bool disconnected = false;
				client.EndDisconnect += (sender, e) => disconnected = true;
				client.Connect("127.0.0.1", server.Port);
				client.Disconnect();

				Assert.True(disconnected);
				Assert.Empty(_Errors);
			}
		}

		[Fact]
		public void AsynchronousConnectAndQueryReturnBeforeTheirEndEvents()
		{
			using(ScriptedServer server = new ScriptedServer(null, line => Plan, true))
			{
				FingerCore finger = Hook(new FingerCore());
				finger.Communication = BaseProtocolCore.Communications.Asynchronous;
				ManualResetEvent returned = new ManualResetEvent(false);
				ManualResetEvent ended = new ManualResetEvent(false);
				bool returnedFirst = false;
				string info = null;
				// Each handler blocks until the test sets returned. If an end event ran inside
				// Connect or SendQuery on the caller's thread, returned would not be set before
				// the 5 s wait expired, and returnedFirst would be false.
				finger.EndConnect += (sender, e) => { returnedFirst = returned.WaitOne(5000); ended.Set(); };
				finger.EndSendQuery += (sender, e) => { returnedFirst = returned.WaitOne(5000); info = e.QueryInfo; ended.Set(); };

				finger.Connect("127.0.0.1", server.Port);
				returned.Set();
				Assert.True(ended.WaitOne(10000) && returnedFirst);

				// Both events are cleared before reuse, so the second assert reflects only the
				// query.
				returned.Reset();
				ended.Reset();
				finger.SendQuery("alice");
				returned.Set();
				Assert.True(ended.WaitOne(10000) && returnedFirst);
				Assert.Equal(Plan, info);
				Assert.Empty(_Errors);
			}
		}

		[Fact]
		public void DebugEventsCarryEachCommandAndReplyOnlyInDebugConfiguration()
		{
			using(ScriptedServer server = new ScriptedServer(null, line => Plan, true))
			{
				FingerCore finger = Hook(new FingerCore());
				List<string> messages = new List<string>();
				finger.Debug += (sender, e) => messages.Add(e.DebugMessage);
				finger.Connect("127.0.0.1", server.Port);
				finger.SendQuery("alice");

				// With the default configuration, no Debug event is raised at all.
				Assert.Empty(messages);

				finger.Configuration = BaseProtocolCore.Configurations.Debug;
				finger.Connect("127.0.0.1", server.Port);
				finger.SendQuery("bob");

				// In Debug configuration, the expected messages are the sent line "bob\r\n" and
				// then the reply, with nothing for the connect.
				Assert.Equal(new[] { "bob\r\n", Plan }, messages);
			}
		}

		[Fact]
		public void TransferRaisesOneEventPerPacketAndInterruptEndsTheRead()
		{
			// 250 characters, sent by the server in one write. The test expects three Transfer
			// events of 100, 100 and 50 characters.
			string reply = new string('x', 100) + new string('y', 100) + new string('z', 50);
			using(ScriptedServer server = new ScriptedServer(reply, null, true))
			{
				DayTimeCore dayTime = Hook(new DayTimeCore());
				List<string> packets = new List<string>();
				dayTime.Transfer += (sender, e) => packets.Add(e.PacketTransferred);
				dayTime.Connect("127.0.0.1", server.Port);
				dayTime.GetTime();

				Assert.Equal(reply, dayTime.Time);
				Assert.Equal(new[] { new string('x', 100), new string('y', 100), new string('z', 50) }, packets);

				dayTime = Hook(new DayTimeCore());
				// Interrupt is called from the first Transfer event, so Time keeps only the first
				// 100 characters.
				dayTime.Transfer += (sender, e) => dayTime.Interrupt();
				dayTime.Connect("127.0.0.1", server.Port);
				dayTime.GetTime();

				Assert.Equal(new string('x', 100), dayTime.Time);
			}
		}

		[Fact]
		public void ConnectionErrorsRaiseErrorAndNoEndConnect()
		{
			// Binding to port 0 and stopping at once gives a free port, so the first connect finds
			// nothing listening.
			TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
			closed.Start();
			int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
			closed.Stop();

			using(ScriptedServer server = new ScriptedServer(null, line => Plan, true))
			{
				FingerCore finger = Hook(new FingerCore());
				int connects = 0;
				string info = null;
				finger.EndConnect += (sender, e) => connects++;
				finger.EndSendQuery += (sender, e) => info = e.QueryInfo;
				finger.Connect("127.0.0.1", closedPort);

				Assert.Equal(0, connects);
				Assert.NotEmpty(_Errors);

				// The same client must still connect and query after the failed attempt; connects
				// becomes 1.
				finger.Connect("127.0.0.1", server.Port);
				finger.SendQuery("alice");
				finger.Disconnect();
				Assert.Equal(1, connects);
				_Errors.Clear();

				// The .invalid domain is reserved and never resolves, so this connect fails before
				// reaching the server.
				finger.Connect("no.such.host.invalid", server.Port);

				Assert.Equal(1, connects);
				Assert.NotEmpty(_Errors);

				info = null;
				finger.SendQuery("alice");

				Assert.NotEqual(Plan, info);
				// After the failed connect, the query must not reach the server: only the earlier
				// "alice" line was received.
				Assert.Equal(new[] { "alice\r\n" }, server.Received);
			}
		}
	}
}
