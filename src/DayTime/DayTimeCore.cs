/*
 * Reads a time string that the server sends unprompted. GetTimeEngine sends nothing: it lets the
 * inherited RetrieveData collect what arrives with Transfer events on, copies the reply into Time
 * and raises EndGetTime. A connected socket from Connect is needed first; in Asynchronous mode
 * both calls return at once, so GetTime belongs after EndConnect.
 */
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Selrivel.IPVSuite.BaseProtocol;


namespace Selrivel.IPVSuite.DayTime
{
	public class DayTimeCore : BaseProtocolCore
	{
		#region Declares
		
		public delegate void EventHandler(object sender, EventArgs e);

		#endregion

		#region Protected Members

		protected string _Time;

		/// <summary>
		/// Hides the base field, so EndGetTime's arguments carry only Time, while inherited events
		/// keep filling the base instance.
		/// </summary>
		protected EventArgs _EventArgs;
		
		#endregion
		
		#region Events
		
		public event EventHandler EndGetTime;

		#endregion
		
		#region Properties

		public string Time
		{ set{_Time = value;} get{return _Time;} }

		#endregion

		#region Methods

		protected void GetTimeEngine()
		{
			_Transfer = true;
			base.RetrieveData();
			_Transfer = false;

			// If RetrieveData returned early or failed, this is the previous reply.
			_Time = _DataRetrieved;
			this.FireEndGetTimeEvent();
		}
		
		protected void FireEndGetTimeEvent()
		{
			if(EndGetTime != null)
			{
				_EventArgs.Time = _Time;
				EndGetTime(this, _EventArgs);		
			}
		}
		
		#endregion
		
		#region Constructors
		
		public DayTimeCore()
		{
			_AddressFamily = AddressFamily.InterNetwork;
			_SocketType = SocketType.Stream;
			_ProtocolType = ProtocolType.Tcp;

			_PacketSize = 100;

			_RemoteHost = string.Empty;
			_RemotePort = 13;
			
			_ClearPacketTransferred = false;
			_CheckResponseCode = false;
			
			_ResponseTerminator = string.Empty;
			
			_EventArgs = new EventArgs();
		}

		#endregion
		
		#region Methods

		public void GetTime()
		{
			if(_Communication == Communications.Synchronous)
				this.GetTimeEngine();

			if(_Communication == Communications.Asynchronous)
			{
				AsyncDelegate AD = new AsyncDelegate(this.GetTimeEngine);
				AD.BeginInvoke(null, null);
			}
		}
		
		#endregion
	}
	
	#region EventArgs Class
	
	public class EventArgs : BaseProtocol.EventArgs
	{
		#region Protected Members
		
		protected string _Time = string.Empty;
		
		#endregion

		#region Properties

		public string Time
		{ set { _Time = value; } get { return _Time; } }
		
		#endregion
	}
	
	#endregion
}
