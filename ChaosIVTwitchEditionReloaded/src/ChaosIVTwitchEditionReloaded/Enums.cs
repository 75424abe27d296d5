namespace ChaosIVTwitchEditionReloaded
{
    /// <summary>Meta effects are deployed by the meta timer and never sent to the voting window.</summary>
    public enum EffectType
    {
        Misc,
        Ped,
        Player,
        Time,
        Vehicle,
        Weather,
        Meta
    }

    public enum CameraShakeType
    {
        Vertical = 1
    }

    public enum CameraShakeBehaviour
    {
        Constant = 0
    }
}
