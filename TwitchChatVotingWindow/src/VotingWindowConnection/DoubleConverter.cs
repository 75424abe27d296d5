/*
 * Reinterprets a double's eight bytes in place, so a value can be split into or rebuilt from
 * single bytes.
 */
using System.Runtime.InteropServices;
namespace TwitchChatVotingWindow.VotingWindowConnection
{
	[StructLayout(LayoutKind.Explicit)]
	internal struct DoubleConverter
	{
		[FieldOffset(0)]
		public byte byte0;
		[FieldOffset(1)]
		public byte byte1;
		[FieldOffset(2)]
		public byte byte2;
		[FieldOffset(3)]
		public byte byte3;
		[FieldOffset(4)]
		public byte byte4;
		[FieldOffset(5)]
		public byte byte5;
		[FieldOffset(6)]
		public byte byte6;
		[FieldOffset(7)]
		public byte byte7;

		/// <summary>
		/// Shares offset 0 with byte0, so byte order follows the machine's endianness.
		/// </summary>
		[FieldOffset(0)]
		public double doubleValue;
	}
}
