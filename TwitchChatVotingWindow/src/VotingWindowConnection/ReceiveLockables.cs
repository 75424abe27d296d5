/*
 * Holds a last acknowledged sequence id and a 16-bit acknowledgement bitfield.
 */
namespace TwitchChatVotingWindow.VotingWindowConnection
{
	class ReceiveLockables
	{
		internal ushort LastAckedSeqId;
		internal ushort AckedMessagesBitfield;
	}
}
