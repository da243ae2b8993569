namespace ShipTurret;

/// <summary>What the host tells every player about the turret.</summary>
internal sealed class TurretState
{
    public float Yaw;
    public float Pitch;
    public bool Light;
    public bool Overheated;
    /// <summary>
    /// 0 to 100. Reaching 100 sets Overheated until it cools back to 0.
    /// </summary>
    public float Heat;
    /// <summary>
    /// 0 to 1, where 1 means ready to fire.
    /// </summary>
    public float Recharge = 1f;
    /// <summary>
    /// ulong.MaxValue means nobody is at the controls.
    /// </summary>
    public ulong Operator = ulong.MaxValue;
}
