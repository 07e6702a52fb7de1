/*
 * Tests PopCore against a ScriptedServer that greets, keeps the connection open and answers
 * through Script as a three-message mailbox. Connect sets the credentials, records errors and
 * counts EndConnect before connecting. A successful login fills Received[0..2] with USER, PASS and
 * STAT, so the command checks after it start at index 3.
 */
using System.Collections.Generic;
using System.Threading;
using Selrivel.IPVSuite.Pop;
using Xunit;

namespace Selrivel.IPVSuite.Tests
{
	public class PopTests
	{
		/// <summary>
		/// Reply to TOP 1 0: only the status line and headers, then the blank line and the "."
		/// terminator.
		/// </summary>
		const string Headers = "+OK\r\nFrom: sender1@example.org\r\nSubject: Test message 1\r\n\r\n.\r\n";

		/// <summary>
		/// Reply to RETR 1: the same headers, followed by a body line.
		/// </summary>
		const string Message = "+OK 78 octets\r\nFrom: sender1@example.org\r\nSubject: Test message 1\r\n\r\nBody of message 1\r\n.\r\n";

		readonly List<string> _Errors = new List<string>();

		int _Connects = 0;

		/// <summary>
		/// Once DELE 2 has been sent, STAT reports 2 messages and 218 octets instead of 3 and 327.
		/// </summary>
		bool _Deleted = false;

		/// <summary>
		/// Matches the whole line without its end; any other command, such as RETR 0 or TOP 0 0,
		/// gets the default -ERR.
		/// </summary>
		string Script(string line)
		{
			switch(line)
			{
				case "USER alice": return "+OK\r\n";
				case "PASS secret": return "+OK Logged in.\r\n";
				case "PASS wrong": return "-ERR [AUTH] Authentication failed.\r\n";
				case "STAT": return _Deleted ? "+OK 2 218\r\n" : "+OK 3 327\r\n";
				case "TOP 1 0": return Headers;
				case "RETR 1": return Message;
				case "TOP 9 0": return "-ERR There's no message 9.\r\n";
				case "DELE 2": _Deleted = true; return "+OK Marked to be deleted.\r\n";
				case "RSET": return "+OK\r\n";
				case "QUIT": return "+OK Logging out.\r\n";
				default: return "-ERR There's no message 0.\r\n";
			}
		}

		PopCore Connect(ScriptedServer server, string user, string password)
		{
			PopCore pop = new PopCore();
			pop.User = user;
			pop.Password = password;
			pop.Error += (sender, e) => _Errors.Add(e.ErrorMessage);
			pop.EndConnect += (sender, e) => _Connects++;
			pop.Connect("127.0.0.1", server.Port);
			return pop;
		}

		ScriptedServer Server()
		{
			// The last argument is false, so one connection can serve the whole login and the
			// commands after it.
			return new ScriptedServer("+OK POP3 ready.\r\n", Script, false);
		}

		[Fact]
		public void LogInSendsUserPassStatAndReportsTheMailbox()
		{
			using(ScriptedServer server = Server())
			{
				PopCore pop = Connect(server, "alice", "secret");

				Assert.Equal(1, _Connects);
				Assert.Equal(3, pop.MessageCount);
				// Both values come from the STAT reply "+OK 3 327".
				Assert.Equal(327, pop.TotalSize);
				Assert.Equal(new[] { "USER alice\r\n", "PASS secret\r\n", "STAT\r\n" }, server.Received);
				Assert.Empty(_Errors);
			}
		}

		[Fact]
		public void LogInErrorsRaiseErrorAndNoEndConnect()
		{
			using(ScriptedServer server = Server())
			{
				PopCore pop = Connect(server, "alice", "wrong");

				// The -ERR line is passed through unchanged as the error message, line end
				// included. No STAT follows the rejected PASS.
				Assert.Equal(new[] { "-ERR [AUTH] Authentication failed.\r\n" }, _Errors);
				Assert.Equal(new[] { "USER alice\r\n", "PASS wrong\r\n" }, server.Received);

				pop.Disconnect();
				server.Received.Clear();
				_Errors.Clear();
				// A user or password holding a line break, CRLF or a bare LF, is expected to be
				// rejected before anything is sent. That gives two errors, an empty Received and
				// no EndConnect.
				Connect(server, "alice\r\nDELE 1", "secret");
				Connect(server, "alice", "secret\nDELE 1");

				Assert.Equal(0, _Connects);
				Assert.Equal(2, _Errors.Count);
				Assert.Empty(server.Received);
			}
		}

		[Fact]
		public void RetrieveReturnsHeadersAndTextWithoutTheHeaders()
		{
			using(ScriptedServer server = Server())
			{
				PopCore pop = Connect(server, "alice", "secret");
				Pop.EventArgs retrieved = null;
				pop.EndRetrieve += (sender, e) => retrieved = e;
				pop.Retrieve(1);

				Assert.Equal(Headers, retrieved.MessageHeaders);
				// The expected text is the RETR reply with its header block cut out, keeping the
				// status line, body and terminator. MessageSize counts the full RETR reply.
				Assert.Equal("+OK 78 octets\r\nBody of message 1\r\n.\r\n", retrieved.MessageText);
				Assert.Equal(pop.MessageText, retrieved.MessageText);
				Assert.Equal(Message.Length, retrieved.MessageSize);
				Assert.Equal(new[] { "TOP 1 0\r\n", "RETR 1\r\n" }, server.Received.GetRange(3, 2));

				retrieved = null;
				// Message 0 falls to Script's default -ERR, so EndRetrieve is not raised and only
				// the error is recorded.
				pop.Retrieve(0);

				Assert.Null(retrieved);
				Assert.Equal(new[] { "-ERR There's no message 0.\r\n" }, _Errors);
			}
		}

		[Fact]
		public void RejectedRetrieveRaisesErrorAndLaterCommandsStillEnd()
		{
			using(ScriptedServer server = Server())
			{
				PopCore pop = Connect(server, "alice", "secret");
				pop.Communication = PopCore.Communications.Asynchronous;
				ManualResetEvent ended = new ManualResetEvent(false);
				int count = -1;
				// Error also sets ended, so the wait ends when TOP 9 0 is rejected.
				pop.Error += (sender, e) => ended.Set();
				pop.EndDelete += (sender, e) => { count = e.MessageCount; ended.Set(); };
				pop.Retrieve(9);

				Assert.True(ended.WaitOne(10000));
				Assert.Equal(new[] { "-ERR There's no message 9.\r\n" }, _Errors);

				ended.Reset();
				// A rejected command must not block later ones: Delete still ends, with a count of
				// 2 from the STAT that follows DELE.
				pop.Delete(2);

				Assert.True(ended.WaitOne(10000));
				Assert.Equal(2, count);
			}
		}

		[Fact]
		public void DeleteSendsDeleThenStatAndReportsTheNewMailbox()
		{
			using(ScriptedServer server = Server())
			{
				PopCore pop = Connect(server, "alice", "secret");
				int count = -1, totalSize = -1;
				pop.EndDelete += (sender, e) => { count = e.MessageCount; totalSize = e.TotalSize; };
				pop.Delete(2);

				Assert.Equal(2, count);
				Assert.Equal(218, totalSize);
				// Delete sends DELE, then STAT to refresh the counts, right after the three login
				// lines.
				Assert.Equal(new[] { "DELE 2\r\n", "STAT\r\n" }, server.Received.GetRange(3, 2));
				Assert.Empty(_Errors);
			}
		}

		[Fact]
		public void ResetSendsRsetAndRaisesEndReset()
		{
			using(ScriptedServer server = Server())
			{
				PopCore pop = Connect(server, "alice", "secret");
				bool reset = false;
				pop.EndReset += (sender, e) => reset = true;
				pop.Reset();

				Assert.True(reset);
				// RSET is the first line after the login.
				Assert.Equal("RSET\r\n", server.Received[3]);
				Assert.Empty(_Errors);
			}
		}

		[Fact]
		public void DisconnectSendsQuitAndRaisesEndDisconnect()
		{
			using(ScriptedServer server = Server())
			{
				PopCore pop = Connect(server, "alice", "secret");
				bool disconnected = false;
				pop.EndDisconnect += (sender, e) => disconnected = true;
				pop.Disconnect();

				Assert.True(disconnected);
				// Disconnect sends QUIT, which is the first line after the login.
				Assert.Equal("QUIT\r\n", server.Received[3]);
				Assert.Empty(_Errors);
			}
		}
	}
}
