using Unity.Netcode;
using UnityEngine;

namespace ShipTurret;

/// <summary>
/// Drives the turret every frame and runs its coroutines. Kept across scenes, so
/// it sees each session start and end.
/// </summary>
internal sealed class Runner : MonoBehaviour
{
    internal static Runner Instance;
    private NetworkManager _session;

    private void Awake() => Instance = this;

    private void Update()
    {
        NetworkManager nm = Net.NM;
        if (nm != _session)
        {
            _session = nm;
            if (nm != null) Net.Start(nm);
            if (nm != null && nm.IsServer)
            {
                Host.OnSessionStart();
                // A player who hosts next sells at its own price, not at the last host's.
                Store.ApplyPrice(Plugin.Price.Value);
            }
        }
        if (nm != null && nm.IsServer) Host.Tick();
        // Without a session the turret goes too, even while the ship still lists the unlock.
        if (nm != null && Store.Unlocked) Turret.Check();
        else if (Turret.Built) Turret.Remove();
        if (Turret.Built) Turret.Tick();
        View.Tick();
    }

    private void OnGUI()
    {
        if (View.Open) View.Gui();
    }
}
