/*
 * Sends a selector line and gathers the server's response over a socket that is already connected.
 * SendQueryEngine appends CRLF to Query, sends it through the inherited SendData, and then reads
 * with RetrieveData while Transfer events are raised per chunk. The collected text becomes
 * QueryInfo and is announced by EndSendQuery. In Asynchronous mode, SendQuery returns immediately,
 * so EndSendQuery or Error marks the end of the exchange.
 */
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Selrivel.IPVSuite.BaseProtocol;


namespace Selrivel.IPVSuite.Gopher
{
	public class GopherCore : BaseProtocolCore
	{
		#region Declares
		
		public delegate void EventHandler(object sender, EventArgs e);
		
		#endregion
		
		#region Protected Members
		
		protected string _Query = string.Empty;

		protected string _QueryInfo = string.Empty;

		/// <summary>
		/// Hides the base field, so EndSendQuery's arguments hold QueryInfo only; the inherited
		/// events fill the base instance.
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
			// Each call sends the request again on the current socket; nothing here reconnects
			// between queries.
			_Buffer = this._Encoder.GetBytes(_Query+_CRLF);
			base.SendData();
			_Transfer = true;
			base.RetrieveData();
			_Transfer = false;

			// Keeps the earlier reply when the first poll in RetrieveData timed out.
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
		
		public GopherCore()
		{
			_AddressFamily = AddressFamily.InterNetwork;
			_SocketType = SocketType.Stream;
			_ProtocolType = ProtocolType.Tcp;

			_PacketSize = 100;

			_RemoteHost = string.Empty;
			_RemotePort = 70;
			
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

		/// <summary>
		/// The query is stored before dispatch, so Query already shows it while an asynchronous run
		/// is still pending.
		/// </summary>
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
