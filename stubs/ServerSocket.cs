// Stand-in for the maker's TCP server connector (xEngine.Connector.ServerSocket): only what the query server calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using xEngine.Framework;

namespace xEngine.Connector.ServerSocket
{
    public enum eTransportError
    {
        ReceiveFailed,
        SendFailed,
        CallbackFailed
    }

    public interface IServerSocketCallback
    {
        void OnSocketError(Guid resourceUid_, eTransportError error_, String message_);
        void OnClientConnected(Guid resourceUid_);
        void OnSocketClosed(Guid resourceUid_);
        void OnDataReceived(Guid resourceUid_, Byte[] data_, Int32 length_);
        void OnPacketSent(Guid resourceUid_, Guid packetUid_);
    }

    public class ServerSocketParams
    {
        public ServerSocketParams(xParamDictionary params_)
        {
            PortNumber = Int32.Parse(params_.ParamString("port_number", "10010"));
            ConnectionLimit = Int32.Parse(params_.ParamString("connection_limit", "-1"));
        }

        public Int32 PortNumber { get; private set; }

        /// <summary>-1: no limit</summary>
        public Int32 ConnectionLimit { get; private set; }
    }

    public class PacketBuffer
    {
        private readonly Byte[] m_data;

        public PacketBuffer(Byte[] data_, Boolean copy_)
        {
            m_data = copy_ ? (Byte[])data_.Clone() : data_;
        }

        public Int32 Length
        {
            get { return m_data.Length; }
        }

        public Byte[] GetRangeCopy(Int32 offset_, Int32 count_)
        {
            var copy = new Byte[count_];
            Array.Copy(m_data, offset_, copy, 0, count_);
            return copy;
        }
    }

    /// <summary>A writable stream whose written bytes make a PacketBuffer.</summary>
    public class PacketBufferStream : MemoryStream
    {
        public PacketBuffer WrappedPacketBuffer
        {
            get { return new PacketBuffer(ToArray(), false); }
        }
    }

    /// <summary>
    /// Listens on a TCP port; accepting and reading run on background threads, and each client,
    /// known by a Guid, is reported to the callback.
    /// </summary>
    public class ServerSocket
    {
        private readonly IServerSocketCallback m_callback;
        private readonly Logger m_log;
        private readonly Dictionary<Guid, TcpClient> m_clients = new Dictionary<Guid, TcpClient>();
        private TcpListener m_listener;
        private Int32 m_connectionLimit;

        public ServerSocket(IServerSocketCallback callback_, Logger log_)
        {
            m_callback = callback_;
            m_log = log_;
        }

        public void BindAndListen(ServerSocketParams params_)
        {
            m_connectionLimit = params_.ConnectionLimit;
            m_listener = new TcpListener(IPAddress.Any, params_.PortNumber);
            m_listener.Start();
            new Thread(acceptLoop) { IsBackground = true }.Start();
        }

        public void AsyncWrite(Guid client_, Guid packetUid_, PacketBuffer packet_)
        {
            TcpClient client;
            lock (m_clients)
            {
                if (!m_clients.TryGetValue(client_, out client))
                {
                    m_callback.OnSocketError(client_, eTransportError.SendFailed, "Unknown client");
                    return;
                }
            }
            try
            {
                Byte[] data = packet_.GetRangeCopy(0, packet_.Length);
                client.GetStream().BeginWrite(data, 0, data.Length, ar =>
                {
                    try
                    {
                        client.GetStream().EndWrite(ar);
                        m_callback.OnPacketSent(client_, packetUid_);
                    }
                    catch (Exception ex)
                    {
                        m_callback.OnSocketError(client_, eTransportError.SendFailed, ex.Message);
                    }
                }, null);
            }
            catch (Exception ex)
            {
                m_callback.OnSocketError(client_, eTransportError.SendFailed, ex.Message);
            }
        }

        private void acceptLoop()
        {
            while (true)
            {
                TcpClient client = m_listener.AcceptTcpClient();
                Guid uid = Guid.NewGuid();
                lock (m_clients)
                {
                    if (m_connectionLimit >= 0 && m_clients.Count >= m_connectionLimit)
                    {
                        m_log.Error("Connection limit reached, refusing client");
                        client.Close();
                        continue;
                    }
                    m_clients.Add(uid, client);
                }
                new Thread(() => readLoop(uid, client)) { IsBackground = true }.Start();
            }
        }

        private void readLoop(Guid uid_, TcpClient client_)
        {
            var buffer = new Byte[65536];
            Boolean receiving = false;
            try
            {
                m_callback.OnClientConnected(uid_);
                NetworkStream stream = client_.GetStream();
                while (true)
                {
                    receiving = true;
                    Int32 read = stream.Read(buffer, 0, buffer.Length);
                    receiving = false;
                    if (read == 0)
                    {
                        m_callback.OnSocketClosed(uid_);
                        break;
                    }
                    m_callback.OnDataReceived(uid_, buffer, read);
                }
            }
            catch (Exception ex)
            {
                m_callback.OnSocketError(uid_, receiving ? eTransportError.ReceiveFailed : eTransportError.CallbackFailed, ex.Message);
            }
            finally
            {
                lock (m_clients)
                {
                    m_clients.Remove(uid_);
                }
                client_.Close();
            }
        }
    }
}
