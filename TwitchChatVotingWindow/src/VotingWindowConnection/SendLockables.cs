/*
 * Holds a last received sequence id and a 16-bit acks bitfield.
 */
namespace TwitchChatVotingWindow.VotingWindowConnection
{
	class SendLockables
	{
		internal ushort LastReceivedSeqId;
		internal ushort AcksBitfield;
	}
}
