namespace ChaosIVTwitchEditionReloaded.VotingWindowConnection
{
    /// <summary>Ids of the messages the mod sends; the voting window's NServer.PacketID has the same values.</summary>
    public enum ClientMessages : ushort
    {
        VotingWindowOptionsChanged = 0,
        GetVotingResult = 1,
        ModStartup = 2,
        AddEffectForVoting = 4,
        GetVotesFromVotingWindow = 5,
        AddEffectsFinished = 6,
        Disconnect = 7
    }

    /// <summary>Ids of the messages the voting window sends.</summary>
    public enum ServerMessages : ushort
    {
        twitchConnected = 8,
        twitchDisconnected = 9,
        voteEffectResult = 10
    }
}
