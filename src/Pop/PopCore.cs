using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

using Selrivel.IPVSuite.BaseProtocol;

namespace Selrivel.IPVSuite.Pop
{
	/// <summary>
	/// PopCore class.
	/// Base class for all Pop dependent protocol classes.
	/// Inherits BaseProtocol functionality.
	/// </summary>
	public class PopCore : BaseProtocolCore
	{
		// members that are accessible only to this object and its descendants
		protected string _User;
		
		protected string _Password;
		
		protected string _MessageHeaders;

		protected string _MessageText;

		protected int _MessageCount;

		protected int _MessageNumber;

		protected int _MessageSize;

		protected int _TotalSize;

		protected EventArgs _EventArgs;



		/// <summary>
		/// User name accesor.
		/// </summary>
        public string User
		{
			get
			{

				return _User;
			
			}

			set
			{

				_User = value;
			
			}

		}


		/// <summary>
		/// Password accesor.
		/// </summary>
        public string Password
		{
			get
			{

				return _Password;
			
			}

			set
			{

				_Password = value;
			
			}

		}



		/// <summary>
		/// Message headers accesor.
		/// </summary>
		public string MessageHeaders
		{
			get
			{
			
				return _MessageHeaders;
			
			}

		}



		/// <summary>
		/// Message text accesor.
		/// </summary>
		public string MessageText
		{
			get
			{
			
				return _MessageText;
			
			}

		}



		/// <summary>
		/// Message count accesor.
		/// </summary>
		public int MessageCount
		{
			get
			{
			
				return _MessageCount;
			
			}

		}



		/// <summary>
		/// Message number accesor.
		/// </summary>
		public int MessageNumber
		{
			get
			{
			
				return _MessageNumber;
			
			}

			set
			{
			
				_MessageNumber = value;
			
			}

		}



		/// <summary>
		/// Message Size accesor.
		/// </summary>
		public int MessageSize
		{
			get
			{
			
				return _MessageSize;
			
			}

		}



		/// <summary>
		/// TotalSize accesor.
		/// </summary>
		public int TotalSize
		{
			get
			{
			
				return _TotalSize;
			
			}

		}

		




		/// <summary>
		/// Creates Sockets and connects to RemoteHost.
		/// </summary>
		protected override void ConnectEngine()
		{
			try
			{

				// Checked before any socket work. A line break would end the USER or PASS line
				// early and send the rest as a separate command.
				CheckCommandArgument(_User, "User");
				CheckCommandArgument(_Password, "Password");

				ResolveAddress();

				// socket; one from an earlier Connect is closed first
				if(_Socket != null)
					_Socket.Close();
				_Socket = new Socket(_AddressFamily, _SocketType, _ProtocolType);

				// timeout for send and receive
				_Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, _Timeout);
				_Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, _Timeout);

				// connecting to server
				_Socket.Connect(_EndPoint);
				// Connect runs in blocking mode; later sends and reads are non-blocking.
				_Socket.Blocking = false;
				
				// Every reply is checked against this code. A mismatch clears _ResponseStatus, and
				// each step then returns without raising EndConnect or Error.
				_ResponseCode = "+OK";
				// The server greeting must be read before USER is sent.
				RetrieveData();

				if(!_ResponseStatus)
				{

					return;

				}

				_Buffer = _Encoder.GetBytes("USER " + _User + _CRLF);
				SendData();

				RetrieveData();

				if(!_ResponseStatus)
				{

					return;

				}

				_Buffer = _Encoder.GetBytes("PASS " + _Password + _CRLF);
				SendData();
				
				RetrieveData();

				if(!_ResponseStatus)
				{

					return;

				}

				_Buffer = _Encoder.GetBytes("STAT" + _CRLF);
				SendData();

				RetrieveData();

				if(!_ResponseStatus)
				{

					return;

				}

				// The STAT reply has the form "+OK 2 320": index 1 is the message count (2) and
				// index 2 the total size (320). A reply without these fields throws here and is
				// reported through the error event.
				_MessageCount = Convert.ToInt32(_DataRetrieved.Trim().Split(' ')[1]);
				_TotalSize = Convert.ToInt32(_DataRetrieved.Trim().Split(' ')[2]);

				FireEndConnectEvent();
				
			}
			// generate error message
			catch(Exception ex)
			{

				_ErrorMessage = ex.Message;
				
				// event fired to raise errored condition to client
				FireErrorEvent();
			
			}
		}



		/// <summary>
		/// Ensures a command argument does not contain line breaks.
		/// </summary>
		private static void CheckCommandArgument(string value, string name)
		{
			// A null value passes this check.
			if(value != null && value.IndexOfAny(new char[] { '\r', '\n' }) >= 0)
			{

				throw new ArgumentException(name + " must not contain line breaks.");

			}
		}



		/// <summary>
		/// Disconnects Sockets from remote host.
		/// </summary>
		protected override void DisconnectEngine()
		{
			try
			{

				_Buffer = _Encoder.GetBytes("QUIT" + _CRLF);
				SendData();

				// The QUIT reply is read before the socket is shut down.
				RetrieveData();
				
				// close socket, even when Shutdown throws on a dropped connection
				try
				{
					_Socket.Shutdown(SocketShutdown.Both);
				}
				finally
				{
					_Socket.Close();
				}

				_MessageCount = 0;
				_MessageSize = 0;

				FireEndDisconnectEvent();
				
			}

			// generate error message
			catch(Exception ex)
			{

				_ErrorMessage = ex.Message;
				
				// event fired to raise errored condition to client
				FireErrorEvent();
			
			}
		}



		/// <summary>
		/// Gets the headers of _MessageNumber and then the whole message. Exceptions are not caught
		/// here.
		/// </summary>
		protected void RetrieveEngine()
		{
 
			if(_MessageNumber > 0)
			{
			
				// Only a positive message number makes RetrieveData wait for the multi-line
				// terminator. With zero, the empty terminator from the constructor is kept.
				_ResponseTerminator = _CRLF + "." + _CRLF;
			
			}
			_ResponseCode = "+OK";
			
			// A TOP request with zero body lines returns the header block only. RETR below then
			// fetches the whole message.
			_Buffer = _Encoder.GetBytes("TOP " + _MessageNumber + " 0" + _CRLF);
			SendData();
			RetrieveData();

			if(!_ResponseStatus)
			{

				// Restored here and after RETR, so the terminator applies only to TOP and RETR.
				_ResponseTerminator = String.Empty;
				return;
			}

			_MessageHeaders = _DataRetrieved;

			_Buffer = _Encoder.GetBytes("RETR " + _MessageNumber + _CRLF);
			SendData();
			
			// We have to wait for the whole message to arrive
			_Transfer = true;
			RetrieveData();

			// reset flag and terminator for next operations, whether or not the message came
			_Transfer = false;
			_ResponseTerminator = String.Empty;

			if(!_ResponseStatus)
			{

				return;

			}

			// This is the character length of the RETR reply as stored, not the size the server
			// reports.
			_MessageSize = _DataRetrieved.Length;
			// the header lines are the TOP reply without its status line and its "." terminator line
			int headersStart = _MessageHeaders.IndexOf(_CRLF) + _CRLF.Length;
			int headersEnd = _MessageHeaders.LastIndexOf("." + _CRLF);
			_MessageText = _DataRetrieved.Replace(_MessageHeaders.Substring(headersStart, headersEnd - headersStart), null);

			FireEndRetrieveEvent();
				
		}



		protected void DeleteEngine()
		{
	
			_ResponseCode = "+OK";
			_Buffer = _Encoder.GetBytes("DELE " + _MessageNumber + _CRLF);
			SendData();

			_Transfer = true;
			RetrieveData();

			// reset flag for next operations
			_Transfer = false;

			if(!_ResponseStatus)
			{

				return;

			}

			// In POP3, STAT leaves out messages marked deleted, so the event reports the count and
			// total after the deletion.
			_Buffer = _Encoder.GetBytes("STAT" + _CRLF);
			SendData();

			RetrieveData();
			if(!_ResponseStatus)
			{

				return;

			}

			// Unlike ConnectEngine, there is no catch here, so a malformed STAT reply throws out
			// to the caller or the asynchronous thread.
			_MessageCount = Convert.ToInt32(_DataRetrieved.Trim().Split(' ')[1]);
			_TotalSize = Convert.ToInt32(_DataRetrieved.Trim().Split(' ')[2]);

			FireEndDeleteEvent();

		}



		protected void ResetEngine()
		{
	
			_ResponseCode = "+OK";
			// RSET clears the deleted marks. No STAT follows, so MessageCount and TotalSize keep
			// their last values.
			_Buffer = _Encoder.GetBytes("RSET" + _CRLF);
			SendData();

			_Transfer = true;
			RetrieveData();
			_Transfer = false;

			if(!_ResponseStatus)
			{

				return;

			}

			FireEndResetEvent();

		}



		/// <summary>
		/// Fires the "EndRetrieve" event.
		/// </summary>
		protected void FireEndRetrieveEvent()
		{
			
			// One _EventArgs instance serves every event. A handler receives the same object each
			// time, and the next event overwrites its values.
			if(_EndRetrieveEvent != null)
			{

				_EventArgs.MessageHeaders = _MessageHeaders;
				_EventArgs.MessageText = _MessageText;
				_EventArgs.MessageCount = _MessageCount;
				_EventArgs.MessageSize = _MessageSize;
				_EventArgs.TotalSize = _TotalSize;

				_EndRetrieveEvent(this, _EventArgs);

			}

		}



		/// <summary>
		/// Fires the "EndDelete" event.
		/// </summary>
		protected void FireEndDeleteEvent()
		{
			
			if(_EndDeleteEvent != null)
			{

				_EventArgs.MessageHeaders = _MessageHeaders;
				_EventArgs.MessageText = _MessageText;
				_EventArgs.MessageCount = _MessageCount;
				_EventArgs.MessageSize = _MessageSize;
				_EventArgs.TotalSize = _TotalSize;

				_EndDeleteEvent(this, _EventArgs);

			}

		}



		/// <summary>
		/// Fires the "EndReset" event.
		/// </summary>
		protected void FireEndResetEvent()
		{
			
			if(_EndResetEvent != null)
			{

				_EventArgs.MessageHeaders = _MessageHeaders;
				_EventArgs.MessageText = _MessageText;
				_EventArgs.MessageCount = _MessageCount;
				_EventArgs.MessageSize = _MessageSize;
				_EventArgs.TotalSize = _TotalSize;

				_EndResetEvent(this, _EventArgs);

			}

		}



		public	PopCore()
		{

			_AddressFamily = AddressFamily.InterNetwork;

			_SocketType = SocketType.Stream;
			_ProtocolType = ProtocolType.Tcp;

			_PacketSize = 100;

			_RemoteHost = String.Empty;
			// 110 is the standard POP3 port.
			_RemotePort = 110;

			_ClearPacketTransferred = true;
			_CheckResponseCode = true;
			_ResponseTerminator = String.Empty;

			_EventArgs = new EventArgs();
			
		}



		/// <summary>
		/// Called by client to retrieve message when no message number is passed as a parameter.
		/// </summary>
		public void Retrieve()
		{

			// synchronous communication
			if(_Communication == Communications.Synchronous)
			{

				// The parameterless overload uses whatever _MessageNumber was last set. If
				// _Communication is neither value, nothing runs.
				RetrieveEngine();

			}
			
			// BeginInvoke runs the engine on a thread pool thread and returns at once. Results
			// arrive only through the events.
			if(_Communication == Communications.Asynchronous)
			{

				// create a delegate pointing to the required function
				// this delegate will be used for asynchronous operations
				AsyncDelegate NewRetrieve = new AsyncDelegate(RetrieveEngine);

				// call the engine asynchronously
				// optionally: pass any call back function
				NewRetrieve.BeginInvoke(null, null);

			}
		}



		/// <summary>
		/// Called by client to retrieve message with message number passed as a parameter.
		/// </summary>
		public void Retrieve(int messageNumber)
		{

			// set the value of the parameter to the correct filed
			_MessageNumber = messageNumber;	


			// synchronous communication
			if(_Communication == Communications.Synchronous)
			{

				RetrieveEngine();

			}
			
			if(_Communication == Communications.Asynchronous)
			{

				// create a delegate pointing to the required function
				// this delegate will be used for asynchronous operations
				AsyncDelegate NewRetrieve = new AsyncDelegate(RetrieveEngine);

				// call the engine asynchronously
				// optionally: pass any call back function
				NewRetrieve.BeginInvoke(null, null);

			}
		}



		/// <summary>
		/// Called by client to delete message when no message number is passed as a parameter.
		/// </summary>
		public void Delete()
		{
			
			if(_Communication == Communications.Synchronous)
			{

				DeleteEngine();

			}
			
			if(_Communication == Communications.Asynchronous)
			{

				// create a delegate pointing to the required function
				// this delegate will be used for asynchronous operations
				AsyncDelegate NewDelete = new AsyncDelegate(DeleteEngine);

				// call the engine asynchronously
				// optionally: pass any call back function
				NewDelete.BeginInvoke(null, null);
			
			}
		}



		/// <summary>
		/// Called by client to delete message with message number passed as a parameter.
		/// </summary>
		public void Delete(int messageNumber)
		{

			// set the value of the parameter to the correct filed
			_MessageNumber = messageNumber;	

			
			// synchronous communication
			if(_Communication == Communications.Synchronous)
			{

				DeleteEngine();

			}
			
			if(_Communication == Communications.Asynchronous)
			{

				// create a delegate pointing to the required function
				// this delegate will be used for asynchronous operations
				AsyncDelegate NewDelete = new AsyncDelegate(DeleteEngine);

				// call the engine asynchronously
				// optionally: pass any call back function
				NewDelete.BeginInvoke(null, null);
			
			}
		}



		/// <summary>
		/// Called by client to reset (i.e. cancel pending deletes).
		/// </summary>
		public void Reset()
		{
						
			// synchronous communication
			if(_Communication == Communications.Synchronous)
			{

				ResetEngine();

			}
			
			if(_Communication == Communications.Asynchronous)
			{

				// create a delegate pointing to the required function
				// this delegate will be used for asynchronous operations
				AsyncDelegate NewReset = new AsyncDelegate(ResetEngine);

				// call the engine asynchronously
				// optionally: pass any call back function
				NewReset.BeginInvoke(null, null);
			
			}
		}



		// definition of "Message Retrieved" event
		public delegate void EventHandler(object sender, EventArgs e);
		private EventHandler _EndRetrieveEvent;

		// definition of "Message Retrieved" event accesors.
		public event EventHandler EndRetrieve

		{
			// Synchronized locks on this instance, so adding and removing handlers are serialized.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{

				_EndRetrieveEvent += value;

			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{

				_EndRetrieveEvent -= value;

			}
		}
		


		// definition of "Message Deleted" event
		private EventHandler _EndDeleteEvent;

		// definition of "Message Deleted" event accesors.
		public event EventHandler EndDelete
		{

			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{

				_EndDeleteEvent += value;

			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{

				_EndDeleteEvent -= value;

			}
		}
		


		// definition of "Transfer Reset" event
		private EventHandler _EndResetEvent;

		// definition of "Transfer Reset" event accesors.
		public event EventHandler EndReset
		{

			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{

				_EndResetEvent += value;

			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{

				_EndResetEvent -= value;

			}
		}

	}

}
