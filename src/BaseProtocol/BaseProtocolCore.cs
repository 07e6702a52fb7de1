/*
 * Provides a socket client that subclasses use to send a request and collect a reply. Connect
 * resolves the host, opens a fresh socket and makes it non-blocking. SendData writes _Buffer in
 * _PacketSize chunks, and RetrieveData reads chunks until the peer goes quiet or the reply looks
 * complete. Each public entry point either runs its engine on the calling thread or, in
 * Asynchronous mode, starts it through a delegate's BeginInvoke and returns at once, so completion
 * is known only from events. The engines pass state through protected fields rather than
 * parameters, and an exception that reaches an outer catch becomes an Error event instead of
 * reaching the caller.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;


namespace Selrivel.IPVSuite.BaseProtocol
{
	public class BaseProtocolCore
	{
		#region Declares

		public enum Communications
		{
			Synchronous,
			Asynchronous
		}
		
		public enum Configurations
		{
			Normal,
			Debug,
			VerboseDebug
		}
		
		/// <summary>
		/// Matches the parameterless engines so each can be started on a thread-pool thread through
		/// BeginInvoke.
		/// </summary>
		protected delegate void AsyncDelegate();
		
		public delegate void EventHandler(object sender, EventArgs e);

		#endregion

		#region Protected Members
		
		/// <summary>
		/// Set by ResolveAddress and null after a failed resolve; RetrieveData passes it by ref to
		/// ReceiveFrom, which may overwrite it with the sender's address.
		/// </summary>
		protected EndPoint _EndPoint = null;
		
		protected Socket _Socket = null;

		protected AddressFamily _AddressFamily = AddressFamily.InterNetwork;
		
		protected SocketType _SocketType = SocketType.Stream;
		
		protected ProtocolType _ProtocolType = ProtocolType.Tcp;

		/// <summary>
		/// Set by Interrupt and checked before each send and after each receive; a loop that stops
		/// clears it, so a call made while no loop runs halts the next one instead.
		/// </summary>
		protected bool _Interrupt = false;
		
		/// <summary>
		/// Gates Transfer events; DayTimeCore, FingerCore and GopherCore set it only around
		/// RetrieveData, so their sends raise none.
		/// </summary>
		protected bool _Transfer = false;
		
		/// <summary>
		/// When true, a failed receive blanks _PacketTransferred, so RetrieveData's loop test falls
		/// through to the terminator check instead of polling again.
		/// </summary>
		protected bool _ClearPacketTransferred = false;
		
		/// <summary>
		/// Enables both the early stop on a first line that lacks _ResponseCode and the final
		/// _ResponseStatus check in RetrieveData.
		/// </summary>
		protected bool _CheckResponseCode = false;
		
		protected bool _ResponseStatus = false;

		protected int _LocalPort = 0;
		
		protected int _RemotePort = 0;

		protected int _Timeout = 0;
		
		/// <summary>
		/// Microseconds for Socket.Poll, where -1 waits without limit; only the Timeout setter
		/// keeps it in step with _Timeout.
		/// </summary>
		protected int _PollTimeout = -1;
		
		/// <summary>
		/// Running byte count reported in events; SendData resets it to 0 when it finishes, but
		/// RetrieveData never resets it, so it keeps growing across reads.
		/// </summary>
		protected int _TransferPosition = 0;
		
		/// <summary>
		/// Total size of the send buffer during SendData, but the socket's pending byte count
		/// during RetrieveData.
		/// </summary>
		protected int _TransferLength = 0;
		
		/// <summary>
		/// Chunk size for both directions; it must be positive, because SendData advances its index
		/// by this amount.
		/// </summary>
		protected int _PacketSize = 0;

		/// <summary>
		/// Must be filled by the caller before SendData; RetrieveData replaces it with each chunk
		/// it reads.
		/// </summary>
		protected byte[] _Buffer = null; 

		protected string _CRLF = "\x0D\x0A";

		/// <summary>
		/// Whole reply from the last RetrieveData that got past its first poll; it stays unchanged
		/// when that poll times out.
		/// </summary>
		protected string _DataRetrieved = string.Empty;
		
		protected string _LocalHost = Dns.GetHostName();
		
		protected string _RemoteHost = string.Empty;
		
		protected string _PacketTransferred = string.Empty;
		
		protected string _DebugMessage = string.Empty;
		
		protected string _ErrorMessage = string.Empty;

		/// <summary>
		/// A reply must start with this text to avoid the early stop, and contain it anywhere to
		/// set _ResponseStatus.
		/// </summary>
		protected string _ResponseCode = string.Empty;
		
		protected string _ResponseTerminator = string.Empty;

		/// <summary>
		/// One instance reused by every Fire method and overwritten before each raise, so a handler
		/// that keeps the reference sees later values.
		/// </summary>
		protected EventArgs _EventArgs = null;

		protected Communications _Communication = Communications.Synchronous;
		
		protected Configurations _Configuration = Configurations.Normal;

		protected Encoding _Encoder = Encoding.ASCII;

		#endregion

		#region Events

		/// <summary>
		/// Raised only when Configuration is not Normal, even if handlers are attached.
		/// </summary>
		public event EventHandler Debug;
		public event EventHandler Error;
		public event EventHandler EndConnect;
		public event EventHandler EndDisconnect;
		public event EventHandler Transfer;

		#endregion

		#region Properties

		public Socket Socket
		{ set {_Socket = value;} get {return _Socket;} }

		public int LocalPort
		{ set {_LocalPort = value;} get {return _LocalPort;} }

		public int RemotePort
		{ set {_RemotePort = value;} get {return _RemotePort;} }

		/// <summary>
		/// Timeout is in milliseconds. 0 maps to a poll timeout of -1 (wait forever); any other
		/// value goes to Poll in microseconds and unchanged to the socket timeouts when
		/// ConnectEngine runs.
		/// </summary>
		public int Timeout
		{ set {_Timeout = value; if(_Timeout == 0) _PollTimeout = -1; else _PollTimeout = _Timeout * 1000;} get {return _Timeout;} }
		
		public int PacketSize
		{ set {_PacketSize = value;} get {return _PacketSize;} }

		public string LocalHost
		{ set {_LocalHost = value;} get {return _LocalHost;} }

		public string RemoteHost
		{ set {_RemoteHost = value;} get {return _RemoteHost;} }

		public Communications Communication
		{ set {_Communication = value;} get {return _Communication;} }

		public Configurations Configuration
		{ set {_Configuration = value;} get {return _Configuration;} }
		
		public Encoding Encoder
		{ set {_Encoder = value;} get {return _Encoder;} }
		
		#endregion
		
		#region Constructors
		
		public BaseProtocolCore()
		{
			_EventArgs = new EventArgs();
		}

		#endregion

		#region Methods
		
		/// <summary>
		/// In Asynchronous mode this returns before the socket exists, so callers must wait for
		/// EndConnect or Error before starting a transfer.
		/// </summary>
		public virtual void Connect()
		{
			if(_Communication == Communications.Synchronous)
				this.ConnectEngine();
			
			if(_Communication == Communications.Asynchronous)
			{
				AsyncDelegate AD = new AsyncDelegate(this.ConnectEngine);
				AD.BeginInvoke(null, null);
			}
		}

		/// <summary>
		/// Changes only the host; the current RemotePort is kept.
		/// </summary>
		public virtual void Connect(string remoteHost)
		{
			this._RemoteHost = remoteHost;
			
			if(_Communication == Communications.Synchronous)
				this.ConnectEngine();
			
			if(_Communication == Communications.Asynchronous)
			{
				AsyncDelegate AD = new AsyncDelegate(this.ConnectEngine);
				AD.BeginInvoke(null, null);
			}
		}
		
		public virtual void Connect(string remoteHost, int remotePort)
		{
			this._RemoteHost = remoteHost;
			this._RemotePort = remotePort;

			if(_Communication == Communications.Synchronous)
				this.ConnectEngine();
			
			if(_Communication == Communications.Asynchronous)
			{
				AsyncDelegate AD = new AsyncDelegate(this.ConnectEngine);
				AD.BeginInvoke(null, null);
			}
		}

		public virtual void Disconnect()
		{
			if(_Communication == Communications.Synchronous)
				this.DisconnectEngine();
			
			if(_Communication == Communications.Asynchronous)
			{
				AsyncDelegate AD = new AsyncDelegate(this.DisconnectEngine);
				AD.BeginInvoke(null,null);
			}
		}

		/// <summary>
		/// Only requests a stop: the running loop notices at its next check, and nothing here waits
		/// for it.
		/// </summary>
		public virtual void Interrupt()
		{
			_Interrupt = true;
		}

		protected virtual void ConnectEngine()
		{
			try
			{
				this.ResolveAddress();
				// A socket from an earlier Connect, connected or not, is closed before it is replaced.
				if(_Socket != null)
					_Socket.Close();
				_Socket = new Socket(_AddressFamily, _SocketType, _ProtocolType);
				// Socket timeouts are fixed when the socket is created, so a later Timeout change
				// reaches them only through another Connect; Poll picks up the new value at once.
				_Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, _Timeout);
				_Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, _Timeout);
				// When ResolveAddress has failed, _EndPoint is null, so Connect throws and that
				// exception is reported through Error too; no connection is made.
				_Socket.Connect(_EndPoint);
				// From here on, a receive with nothing pending fails instead of waiting, which
				// RetrieveData handles with Poll and its inner catch.
				_Socket.Blocking = false;

				this.FireEndConnectEvent();
			}
			catch(Exception e)
			{
				_ErrorMessage = e.Message;
				this.FireErrorEvent();
			}
		}
		
		protected virtual void DisconnectEngine()
		{
			try
			{
				// Shutdown runs only on a connected socket, while Close runs on any socket, even when
				// Shutdown throws; EndDisconnect fires either way when nothing throws.
				if(_Socket != null)
				{
					try
					{
						if(_Socket.Connected)
							_Socket.Shutdown(SocketShutdown.Both);
					}
					finally
					{
						_Socket.Close();
					}
				}
				
				this.FireEndDisconnectEvent();
			}
			catch(Exception e)
			{
				_ErrorMessage = e.Message;
				this.FireErrorEvent();
			}
		}
		
		/// <summary>
		/// Tries a DNS lookup first and takes its first address, and falls back to reading the host
		/// as a literal IP address when that throws. Only when both fail is _EndPoint nulled and
		/// Error raised.
		/// </summary>
		protected virtual void ResolveAddress()
		{
			try
			{
				_EndPoint = new IPEndPoint(Dns.Resolve(_RemoteHost).AddressList[0], RemotePort);
			}
			catch (Exception)
			{
				try
				{
					_EndPoint = new IPEndPoint(IPAddress.Parse(_RemoteHost), _RemotePort);
				}
				catch(Exception e)
				{
					_EndPoint = null;
					_ErrorMessage = e.Message;
					this.FireErrorEvent();
				}
			}
		}
		
		/// <summary>
		/// Requires _Buffer to be set and _Socket connected. With 250 bytes and _PacketSize 100, it
		/// sends 100 at offset 0, 100 at 100 and 50 at 200; i then reaches 300 and the loop ends,
		/// with _TransferPosition at 250 before it is reset to 0.
		/// </summary>
		protected virtual void SendData()
		{
			try
			{
				int bytesLeft = 0;
				_TransferLength = _Buffer.Length;
				int i = 0;

				while(i < _TransferLength)
				{
					//INTERRUPT
					if(_Interrupt)
					{
						// Cleared so the next transfer starts uninterrupted; the break still leads
						// to the reset and the Debug event below.
						_Interrupt = false;
						break;
					}

					bytesLeft = _TransferLength - i;

					if(bytesLeft >= _PacketSize)
					{
						_Socket.SendTo(_Buffer, i, _PacketSize, SocketFlags.None ,_EndPoint);
						_PacketTransferred = _Encoder.GetString(_Buffer, i, _PacketSize);
						// The counters advance by the requested size; SendTo's returned count is
						// not consulted.
						_TransferPosition += _PacketSize;
					}
					else
					{
						_Socket.SendTo(_Buffer, i, bytesLeft, SocketFlags.None ,_EndPoint);
						_PacketTransferred = _Encoder.GetString(_Buffer, i, bytesLeft);
						_TransferPosition += bytesLeft;
					}
				
					if(_Transfer)
						this.FireTransferEvent();

					if(_Configuration == Configurations.VerboseDebug)
						this.FireDebugEvent();
					
					i += _PacketSize;
				}

				_TransferPosition = 0;

				// Debug mode reports the whole buffer once after the loop, while VerboseDebug
				// reports per chunk inside it.
				_DebugMessage = _Encoder.GetString(_Buffer, 0, _Buffer.Length);
				
				if(_Configuration == Configurations.Debug)
					this.FireDebugEvent();
			}
			catch(Exception e)
			{
				_ErrorMessage = e.Message;
				this.FireErrorEvent();
			}
		}

		/// <summary>
		/// Builds the reply in SBuilder and publishes it through _DataRetrieved and _DebugMessage.
		/// It needs a connected _Socket; with a null socket, control ends in the outer catch and
		/// raises Error.
		/// </summary>
		protected virtual void RetrieveData()
		{
			try
			{
				StringBuilder SBuilder = new StringBuilder();
				
				// -1 until the first read, for which the Poll below waits
				int bytesRead = -1;

				// the reply so far, taken only when the loop's test reaches it
				string reply;

				// If nothing becomes readable within _PollTimeout, it returns without raising any
				// event, leaving _DataRetrieved, _ResponseStatus and _Interrupt as they were.
				if(!_Socket.Poll(_PollTimeout, SelectMode.SelectRead))
					return;

				do
				{
					// After a read that brought nothing, wait for data rather than read again at once;
					// a poll that times out, or a peer that has closed (readable with nothing to read),
					// ends the reply.
					if(bytesRead == 0 && (!_Socket.Poll(_PollTimeout, SelectMode.SelectRead) || _Socket.Available == 0))
						break;

					// Available counts bytes already received and waiting, so each pass reads at
					// most one packet's worth.
					_TransferLength = _Socket.Available;

					// With _PacketSize 100 and 250 bytes waiting, passes read 100, 100 and then 50
					// through the else branch; a pass that finds nothing waiting also takes the
					// else branch, with an empty buffer.
					if(_PacketSize <= _TransferLength)
					{
						_Buffer = new byte[_PacketSize];
						bytesRead = _Socket.ReceiveFrom(_Buffer, 0, _PacketSize, SocketFlags.None, ref _EndPoint);
						// This grows by the requested size, not by bytesRead.
						_TransferPosition += _PacketSize;
						_PacketTransferred = _Encoder.GetString(_Buffer, 0, _Buffer.Length);
						SBuilder.Append(_PacketTransferred);
					}
					else
					{
						try
						{
							_Buffer = new byte[_TransferLength];
							bytesRead = _Socket.ReceiveFrom(_Buffer, 0, _TransferLength, SocketFlags.None, ref _EndPoint);
							_TransferPosition += _TransferLength;
							_PacketTransferred = _Encoder.GetString(_Buffer, 0, _Buffer.Length);
							SBuilder.Append(_PacketTransferred);
						}
						catch(Exception)
						{
							// A receive that cannot complete at once lands here and counts as an
							// empty read, so any further pass polls before reading.
							bytesRead = 0;

							// Leaving the last chunk in place keeps the loop test's
							// _PacketTransferred clause true and forces one more poll; clearing it
							// lets the terminator test decide.
							if(_ClearPacketTransferred)
								_PacketTransferred = string.Empty;
						}
					}
					
					// A read that brought nothing is no packet, so it raises no Transfer event.
					if(_Transfer && bytesRead != 0)
						this.FireTransferEvent();

					if(_Configuration == Configurations.VerboseDebug)
						this.FireDebugEvent();
				}
				// A reply whose first line lacks the response code is a one-line error, which no
				// terminator follows.
				while(!_Interrupt && (bytesRead != 0 || _PacketTransferred != string.Empty || ((reply = SBuilder.ToString()).IndexOf(_ResponseTerminator) == -1
					&& !(_CheckResponseCode && reply.IndexOf(_CRLF) != -1 && !reply.StartsWith(_ResponseCode)))));

				// Cleared whether or not it caused the stop, so a request made during this read
				// does not halt the next one.
				_Interrupt = false;
				_DataRetrieved = _DebugMessage = SBuilder.ToString();

				if(_Configuration == Configurations.Debug)
					this.FireDebugEvent();

				// This check is looser than the loop's: the code may appear anywhere in the reply,
				// not only at its start. When it is missing, the whole reply becomes the
				// ErrorMessage.
				if(_CheckResponseCode)
				{
					if(SBuilder.ToString().IndexOf(_ResponseCode) != -1)
						_ResponseStatus = true;
					else
					{
						_ResponseStatus = false;
						_ErrorMessage = _DataRetrieved;
						this.FireErrorEvent();
					}
				}
			}
			catch(Exception e)
			{
				_ErrorMessage = e.Message;
				this.FireErrorEvent();
			}
		}
		
		/// <summary>
		/// Like the other Fire methods, it copies the same five fields into the shared _EventArgs
		/// just before raising.
		/// </summary>
		protected virtual void FireDebugEvent()
		{
			if(Debug != null && _Configuration != Configurations.Normal)
			{
				_EventArgs.TransferPosition = _TransferPosition;
				_EventArgs.TransferLength = _TransferLength;
				_EventArgs.PacketTransferred = _PacketTransferred;
				_EventArgs.DebugMessage = _DebugMessage;
				_EventArgs.ErrorMessage = _ErrorMessage;
				Debug(this, _EventArgs);
			}
		}
		
		/// <summary>
		/// Called from the catch blocks and from RetrieveData's status check, so ErrorMessage holds
		/// either an exception message or the reply text.
		/// </summary>
		protected virtual void FireErrorEvent()
		{
			if(Error != null)
			{
				_EventArgs.TransferPosition = _TransferPosition;
				_EventArgs.TransferLength = _TransferLength;
				_EventArgs.PacketTransferred = _PacketTransferred;
				_EventArgs.DebugMessage = _DebugMessage;
				_EventArgs.ErrorMessage = _ErrorMessage;
				Error(this, _EventArgs);		
			}
		}

		/// <summary>
		/// Raised only after the connect succeeded and blocking was switched off, so a handler can
		/// start a transfer from here.
		/// </summary>
		protected virtual void FireEndConnectEvent()
		{
			if(EndConnect != null)
			{
				_EventArgs.TransferPosition = _TransferPosition;
				_EventArgs.TransferLength = _TransferLength;
				_EventArgs.PacketTransferred = _PacketTransferred;
				_EventArgs.DebugMessage = _DebugMessage;
				_EventArgs.ErrorMessage = _ErrorMessage;
				EndConnect(this, _EventArgs);		
			}
		}

		protected virtual void FireEndDisconnectEvent()
		{
			if(EndDisconnect != null)
			{
				_EventArgs.TransferPosition = _TransferPosition;
				_EventArgs.TransferLength = _TransferLength;
				_EventArgs.PacketTransferred = _PacketTransferred;
				_EventArgs.DebugMessage = _DebugMessage;
				_EventArgs.ErrorMessage = _ErrorMessage;
				EndDisconnect(this, _EventArgs);		
			}
		}

		/// <summary>
		/// Raised once per chunk, and only while _Transfer is set.
		/// </summary>
		protected void FireTransferEvent()
		{
			if(Transfer != null)
			{
				_EventArgs.TransferPosition = _TransferPosition;
				_EventArgs.TransferLength = _TransferLength;
				_EventArgs.PacketTransferred = _PacketTransferred;
				_EventArgs.DebugMessage = _DebugMessage;
				_EventArgs.ErrorMessage = _ErrorMessage;
				Transfer(this, _EventArgs);		
			}
		}
		#endregion
	}

	#region EventArgs Class
	
	/// <summary>
	/// Hides System.EventArgs inside this namespace; the core fills a single shared instance, so
	/// its values describe the latest raise, not a copy taken for each handler.
	/// </summary>
	public class EventArgs : System.EventArgs
	{
		#region Protected Members

		protected int _TransferPosition = 0;
		
		protected int _TransferLength = 0;

		protected string _PacketTransferred = string.Empty;
		
		protected string _DebugMessage = string.Empty;
		
		protected string _ErrorMessage = string.Empty;

		#endregion

		#region Properties

		public int TransferPosition
		{ set {_TransferPosition = value;} get {return _TransferPosition;} }

		public int TransferLength
		{ set {_TransferLength = value;} get {return _TransferLength;} }

		public string PacketTransferred
		{ set {_PacketTransferred = value;} get {return _PacketTransferred;} }

		public string DebugMessage
		{ set {_DebugMessage = value;} get {return _DebugMessage;} }

		public string ErrorMessage
		{ set {_ErrorMessage = value;} get {return _ErrorMessage;} }
		
		#endregion
	}

	#endregion
}
