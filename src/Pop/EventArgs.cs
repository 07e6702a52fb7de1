using System;

using Selrivel.IPVSuite.BaseProtocol;

namespace Selrivel.IPVSuite.Pop
{
	/// <summary>
	/// Summary description for EventArgs.
	/// Inehrits derived from the BaseProtocol's EventArgs class
	/// </summary>
	public class EventArgs : BaseProtocol.EventArgs
	{

		// object instance fields
		protected string _MessageHeaders = string.Empty;

		/// <summary>
		/// PopCore reuses one instance for every event it raises, so values are overwritten by the
		/// next event and must be copied if needed later.
		/// </summary>
		protected string _MessageText = string.Empty;

		/// <summary>
		/// MessageCount and TotalSize carry the mailbox figures from the latest STAT reply.
		/// MessageSize is the character length of the last retrieved message.
		/// </summary>
		protected int _MessageCount = 0;

		protected int _MessageSize = 0;

		protected int _TotalSize = 0;



		/// <summary>
		/// Message headers accesor.
		/// </summary>
		public string MessageHeaders
		{

			get
			{
			
				return _MessageHeaders;
			
			}
			
			set
			{

				_MessageHeaders = value;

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
			
			set
			{

				_MessageText = value;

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
			
			set
			{

				_MessageCount = value;

			}
		}



		/// <summary>
		/// Message size accesor.
		/// </summary>
		public int MessageSize
		{

			get
			{
			
				return _MessageSize;
			
			}
			
			set
			{

				_MessageSize = value;

			}

		}



		/// <summary>
		/// Total size accesor.
		/// </summary>
		public int TotalSize
		{

			get
			{
			
				return _TotalSize;
			
			}
			
			set
			{

				_TotalSize = value;

			}

		}



	}
}
