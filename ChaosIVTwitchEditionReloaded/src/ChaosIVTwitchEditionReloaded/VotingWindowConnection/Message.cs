using System.IO;

namespace ChaosIVTwitchEditionReloaded.VotingWindowConnection
{
    /// <summary>
    /// On the wire: the payload's length (int), then the send mode (byte), the id (ushort) and the
    /// fields in the order they were added.
    /// </summary>
    public class Message
    {
        private readonly MemoryStream buffer;
        private readonly BinaryWriter writer;
        private readonly BinaryReader reader;

        private Message(MemoryStream buffer)
        {
            this.buffer = buffer;
            writer = new BinaryWriter(buffer);
            reader = new BinaryReader(buffer);
        }

        public static Message Create(MessageSendMode sendMode, ushort id)
        {
            Message message = new Message(new MemoryStream());
            message.writer.Write((byte)sendMode);
            message.writer.Write(id);
            return message;
        }

        /// <summary>Reads one message from the connection, positioned at its send mode.</summary>
        internal static Message ReadFrom(BinaryReader connection)
        {
            return new Message(new MemoryStream(connection.ReadBytes(connection.ReadInt32())));
        }

        internal byte[] ToFrame()
        {
            byte[] payload = buffer.ToArray();
            MemoryStream frame = new MemoryStream();
            new BinaryWriter(frame).Write(payload.Length);
            frame.Write(payload, 0, payload.Length);
            return frame.ToArray();
        }

        public Message Add(bool value) { writer.Write(value); return this; }
        public Message Add(int value) { writer.Write(value); return this; }
        public Message Add(string value) { writer.Write(value); return this; }

        public byte GetByte() => reader.ReadByte();
        public ushort GetUShort() => reader.ReadUInt16();
        public bool GetBool() => reader.ReadBoolean();
        public string GetString() => reader.ReadString();
    }
}
