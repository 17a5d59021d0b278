/*
 * Holds per-connection state for asynchronous socket operations: the socket, how much has been
 * sent against the total, the kind of the last send, a flag for client-side handling, and an
 * optional stream with its length. It only stores values, and callers update the counters as sends
 * complete.
 */
using System.Net.Sockets;
using WPTcpConnections.Listener.Listeners;
using System.IO;

namespace WPTcpConnections.Listener
{
	internal class AsyncUserToken
	{
        public Stream FileStream { get; set; }

		private Socket m_socket;
		private long m_amountAlreadySent;
		private long m_totalToBeSent;
		private LastSendTypes m_lastSendType;
		private bool m_willHandleByClient;
        /// <summary>
        /// The constructor does not assign this field, so it starts at zero until StreamLength is
        /// set.
        /// </summary>
        private long m_streamLength;

		// Constructor.  
		public AsyncUserToken() : this(null)
		{

		}

		// Constructor.
		public AsyncUserToken(Socket socket)
		{
			// A null socket is accepted, since the parameterless constructor passes null, so
			// Socket must be set before the token is used.
			m_socket = socket;
			m_amountAlreadySent = 0;
			m_lastSendType = LastSendTypes.None;
			m_totalToBeSent = 0;
			m_willHandleByClient = false;
		}

        public long AlreadySent
		{
			get
			{
				return m_amountAlreadySent;
			}
			set
			{
				m_amountAlreadySent = value;
			}
		}

		public long TotalToBeSent
		{
			get
			{
				return m_totalToBeSent;
			}
			set
			{
				m_totalToBeSent = value;
			}
		}

		public LastSendTypes LastSendType
		{
			get
			{
				return m_lastSendType;
			}
			set
			{
				m_lastSendType = value;
			}
		}

		public bool WillHandleByClient
		{
			get
			{
				return m_willHandleByClient;
			}
			set
			{
				m_willHandleByClient = value;
			}
		}

        public long StreamLength
        {
            get { return m_streamLength; }
            set { m_streamLength = value; }
        }

		public Socket Socket
		{
			get
			{
				return m_socket;
			}
			set
			{
				m_socket = value;
			}
		}
	}
}
