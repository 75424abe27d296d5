namespace ChaosIVTwitchEditionReloaded.VotingWindowConnection
{
    /// <summary>The first byte of a message; the values are the voting window's header types.</summary>
    public enum MessageSendMode : byte
    {
        Unreliable = 0,
        /// <summary>The message is sent until it reaches the voting window.</summary>
        Reliable = 6
    }
}
