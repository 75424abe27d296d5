using System.IO;

namespace TwitchChatVotingWindow.VotingWindowConnection
{
	/// <summary>
	/// On the wire: the payload's length (int), then the header (byte), the id (ushort) and the
	/// fields in the order they were added. A received message is handed on positioned at its id.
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

		internal HeaderType Header { get; private set; }

		public static Message Create(MessageSendMode sendMode, ushort id)
		{
			Message message = new Message(new MemoryStream());
			message.writer.Write((byte)sendMode);
			message.writer.Write(id);
			return message;
		}

		/// <summary>Reads one message from a connection.</summary>
		internal static Message ReadFrom(BinaryReader connection)
		{
			Message message = new Message(new MemoryStream(connection.ReadBytes(connection.ReadInt32())));
			message.Header = (HeaderType)message.reader.ReadByte();
			return message;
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

		public ushort GetUShort() => reader.ReadUInt16();
		public int GetInt() => reader.ReadInt32();
		public string GetString() => reader.ReadString();
		public bool GetBool() => reader.ReadBoolean();
	}
}
