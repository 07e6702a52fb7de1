/*
 * Sends a one-line query and collects the answer. SendQueryEngine encodes Query plus CRLF into
 * _Buffer, pushes it through the inherited SendData, then reads with RetrieveData while Transfer
 * events are on. It stores the text in QueryInfo and raises EndSendQuery. _Transfer is set only
 * after the send, so outgoing chunks raise no Transfer events. A Connect must finish first, which
 * in Asynchronous mode means waiting for EndConnect.
 */
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Selrivel.IPVSuite.BaseProtocol;


namespace Selrivel.IPVSuite.Finger
{
	public class FingerCore : BaseProtocolCore
	{
		#region Declares
		
		public delegate void EventHandler(object sender, EventArgs e);

		#endregion
		
		#region Protected Members
		protected string _Query;

		protected string _QueryInfo;

		/// <summary>
		/// Hides the base field, so EndSendQuery's arguments carry only QueryInfo, not the transfer
		/// counters.
		/// </summary>
		protected EventArgs _EventArgs;
		
		#endregion
		
		#region Events

		public event EventHandler EndSendQuery;

		#endregion
		
		#region Properties
		
		public string Query
		{ set{_Query = value;} get{return _Query;} }

		public string QueryInfo
		{ get{return _QueryInfo;} }

		#endregion
		
		#region Methods

		protected void SendQueryEngine()
		{
			// A Query that was never set is null, which concatenates as nothing, so only CRLF goes
			// out.
			_Buffer = this._Encoder.GetBytes(_Query+_CRLF);
			base.SendData();
			_Transfer = true;
			base.RetrieveData();
			_Transfer = false;

			// Holds the previous reply when RetrieveData returned before reading anything.
			_QueryInfo = _DataRetrieved;
			this.FireEndSendQueryEvent();
		}
		
		protected void FireEndSendQueryEvent()
		{
			if(EndSendQuery != null)
			{
				_EventArgs.QueryInfo = _QueryInfo;
				EndSendQuery(this, _EventArgs);		
			}
		}
		
		#endregion
		
		#region Constructors
		
		public FingerCore()
		{
			_AddressFamily = AddressFamily.InterNetwork;
			_SocketType = SocketType.Stream;
			_ProtocolType = ProtocolType.Tcp;

			_PacketSize = 100;

			_RemoteHost = string.Empty;
			_RemotePort = 79;
			
			_ClearPacketTransferred = false;
			_CheckResponseCode = false;
			
			_ResponseTerminator = string.Empty;
			
			_EventArgs = new EventArgs();
		}

		#endregion
		
		#region Methods

		public void SendQuery()
		{
			if(_Communication == Communications.Synchronous)
				this.SendQueryEngine();
			
			if(_Communication == Communications.Asynchronous)
			{
				AsyncDelegate AD = new AsyncDelegate(this.SendQueryEngine);
				AD.BeginInvoke(null, null);
			}
		}

		public void SendQuery(string query)
		{
			this._Query = query;

			if(_Communication == Communications.Synchronous)
				this.SendQueryEngine();
			
			if(_Communication == Communications.Asynchronous)
			{
				AsyncDelegate AD = new AsyncDelegate(this.SendQueryEngine);
				AD.BeginInvoke(null, null);
			}
		}
		#endregion
	}
	
	#region EventArgs Class
	
	public class EventArgs : BaseProtocol.EventArgs
	{
		#region Protected Members
		
		protected string _QueryInfo = string.Empty;

		#endregion
		
		#region Properties
		
		public string QueryInfo
		{ set{_QueryInfo = value;} get{return _QueryInfo;} }

		#endregion
	}
	
	#endregion
}
