/*
 * Reinterprets a float's four bytes in place, so a value can be split into or rebuilt from bytes.
 */
using System.Runtime.InteropServices;

namespace TwitchChatVotingWindow.VotingWindowConnection
{
	[StructLayout(LayoutKind.Explicit)]
	internal struct FloatConverter
	{
		[FieldOffset(0)]
		public byte byte0;
		[FieldOffset(1)]
		public byte byte1;
		[FieldOffset(2)]
		public byte byte2;
		[FieldOffset(3)]
		public byte byte3;

		/// <summary>
		/// Overlaps byte0 through byte3.
		/// </summary>
		[FieldOffset(0)]
		public float floatValue;
	}
}
