// Stand-in for the maker's wire messages (xEngine.Connector.ServerSocket): the query request and response,
// framed as an Int32 message type and an Int32 body length, the body written field by field.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using xEngine.Framework;

namespace xEngine.Connector.ServerSocket
{
    public enum kvQueryType
    {
        DATATABLE_QUERY,
        PULLATTACHMENT_QUERY,
        PUSHATTACHMENT_QUERY,
        INSERT_QUERY,
        LOCK_QUERY,
        RELEASELOCK_QUERY,
        NONQUERY_QUERY,
        SCALARINT_QUERY,
        SCALARSTRING_QUERY,
        EXECUTE_SCRIPT
    }

    public enum kvErrorCode
    {
        NOERROR,
        QUERY_SERVER_EXCEPTION,
        FILE_NOT_FOUND
    }

    public enum kvKey
    {
        QUERY_SERVER,
        SENDING_CLIENT
    }

    /// <summary>Buffers received bytes until a whole message is there.</summary>
    public class xWireParseState
    {
        private const Int32 HEADER_SIZE = 8;
        private readonly List<Byte> m_buffer = new List<Byte>();

        public Int32 MessageType { get; private set; }

        public void AppendData(Byte[] data_, Int32 length_)
        {
            m_buffer.AddRange(new ArraySegment<Byte>(data_, 0, length_));
        }

        /// <summary>True once a whole message is buffered; sets MessageType.</summary>
        public Boolean TryParseHeader()
        {
            if (m_buffer.Count < HEADER_SIZE)
                return false;
            Byte[] header = m_buffer.GetRange(0, HEADER_SIZE).ToArray();
            if (m_buffer.Count < HEADER_SIZE + BitConverter.ToInt32(header, 4))
                return false;
            MessageType = BitConverter.ToInt32(header, 0);
            return true;
        }

        /// <summary>Removes the buffered message and returns its body.</summary>
        internal Byte[] TakeBody()
        {
            Int32 length = BitConverter.ToInt32(m_buffer.GetRange(4, 4).ToArray(), 0);
            Byte[] body = m_buffer.GetRange(HEADER_SIZE, length).ToArray();
            m_buffer.RemoveRange(0, HEADER_SIZE + length);
            return body;
        }
    }

    public abstract class xWireMessageBase
    {
        private static readonly Dictionary<Int32, Type> m_msgTypeMap = new Dictionary<Int32, Type>
        {
            { 1, typeof(xwmQueryServerRequest) },
            { 2, typeof(xwmQueryServerResponse) }
        };

        public Guid MessageUid { get; set; }
        public kvKey SendingEntityUidType { get; set; }
        public Guid SendingEntityUid { get; set; }
        public kvKey RecipientEntityUidType { get; set; }
        public Guid RecipientEntityUid { get; set; }
        public Guid SourceDeviceUid { get; set; }

        public Byte[] Serialize()
        {
            using (var body = new MemoryStream())
            using (var writer = new BinaryWriter(body))
            {
                writer.Write(MessageUid.ToByteArray());
                writer.Write((Int32)SendingEntityUidType);
                writer.Write(SendingEntityUid.ToByteArray());
                writer.Write((Int32)RecipientEntityUidType);
                writer.Write(RecipientEntityUid.ToByteArray());
                writer.Write(SourceDeviceUid.ToByteArray());
                WriteBody(writer);
                writer.Flush();

                Int32 msgType = m_msgTypeMap.First(kvp => kvp.Value == GetType()).Key;
                return BitConverter.GetBytes(msgType).Concat(BitConverter.GetBytes((Int32)body.Length)).Concat(body.ToArray()).ToArray();
            }
        }

        /// <summary>The buffered message, or null where its type is not mapped; its bytes are consumed either way.</summary>
        public static xWireMessageBase Deserialize(xWireParseState ps_)
        {
            Byte[] body = ps_.TakeBody();
            Type type;
            if (!m_msgTypeMap.TryGetValue(ps_.MessageType, out type))
                return null;

            var msg = (xWireMessageBase)Activator.CreateInstance(type);
            using (var reader = new BinaryReader(new MemoryStream(body)))
            {
                msg.MessageUid = new Guid(reader.ReadBytes(16));
                msg.SendingEntityUidType = (kvKey)reader.ReadInt32();
                msg.SendingEntityUid = new Guid(reader.ReadBytes(16));
                msg.RecipientEntityUidType = (kvKey)reader.ReadInt32();
                msg.RecipientEntityUid = new Guid(reader.ReadBytes(16));
                msg.SourceDeviceUid = new Guid(reader.ReadBytes(16));
                msg.ReadBody(reader);
            }
            return msg;
        }

        protected abstract void WriteBody(BinaryWriter writer_);
        protected abstract void ReadBody(BinaryReader reader_);

        protected static void WriteBlob(BinaryWriter writer_, Byte[] blob_)
        {
            blob_ = blob_ ?? new Byte[0];
            writer_.Write(blob_.Length);
            writer_.Write(blob_);
        }

        protected static Byte[] ReadBlob(BinaryReader reader_)
        {
            return reader_.ReadBytes(reader_.ReadInt32());
        }
    }

    public class xwmQueryServerRequest : xWireMessageBase
    {
        public Guid RefMessageUid { get; set; }
        public kvQueryType QueryType { get; set; }
        public String DbName { get; set; }
        public String QueryString { get; set; }
        public xParamDictionary Params { get; set; } = new xParamDictionary();
        public Byte[] BinaryBlob { get; set; } = new Byte[0];
        public Int32 LockRecNo { get; set; }
        public Int32 LockRecId { get; set; }
        public Int32 LockType { get; set; }

        protected override void WriteBody(BinaryWriter writer_)
        {
            writer_.Write(RefMessageUid.ToByteArray());
            writer_.Write((Int32)QueryType);
            writer_.Write(DbName ?? String.Empty);
            writer_.Write(QueryString ?? String.Empty);
            xParamDictionary prms = Params ?? new xParamDictionary();
            writer_.Write(prms.Count);
            foreach (KeyValuePair<String, String> kvp in prms)
            {
                writer_.Write(kvp.Key);
                writer_.Write(kvp.Value ?? String.Empty);
            }
            WriteBlob(writer_, BinaryBlob);
            writer_.Write(LockRecNo);
            writer_.Write(LockRecId);
            writer_.Write(LockType);
        }

        protected override void ReadBody(BinaryReader reader_)
        {
            RefMessageUid = new Guid(reader_.ReadBytes(16));
            QueryType = (kvQueryType)reader_.ReadInt32();
            DbName = reader_.ReadString();
            QueryString = reader_.ReadString();
            Int32 count = reader_.ReadInt32();
            for (Int32 i = 0; i < count; i++)
                Params.Add(reader_.ReadString(), reader_.ReadString());
            BinaryBlob = ReadBlob(reader_);
            LockRecNo = reader_.ReadInt32();
            LockRecId = reader_.ReadInt32();
            LockType = reader_.ReadInt32();
        }
    }

    public class xwmQueryServerResponse : xWireMessageBase
    {
        public Guid RefMessageUid { get; set; }
        public kvErrorCode ErrorCode { get; set; }
        public kvQueryType QueryType { get; set; }
        public Byte[] BinaryBlob { get; set; }

        protected override void WriteBody(BinaryWriter writer_)
        {
            writer_.Write(RefMessageUid.ToByteArray());
            writer_.Write((Int32)ErrorCode);
            writer_.Write((Int32)QueryType);
            WriteBlob(writer_, BinaryBlob);
        }

        protected override void ReadBody(BinaryReader reader_)
        {
            RefMessageUid = new Guid(reader_.ReadBytes(16));
            ErrorCode = (kvErrorCode)reader_.ReadInt32();
            QueryType = (kvQueryType)reader_.ReadInt32();
            BinaryBlob = ReadBlob(reader_);
        }
    }
}
