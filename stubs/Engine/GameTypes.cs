// Stand-in for the game's own types that the plug-in touches: the round singletons, players,
// items, doors and the hittable interface. Each keeps only the state the plug-in reads or
// changes; deaths and doors opening are printed, as the game would show them.
using GameNetcodeStuff;
using UnityEngine;

#region Round singletons
public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public GameObject[] insideAINodes = new GameObject[0];

    private void Awake() => Instance = this;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public bool inShipPhase = true;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    // Default (0) and the room layer (8), where the game stand-in puts its walls.
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8);

    private void Awake() => Instance = this;
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public float normalizedTimeOfDay;

    private void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}
#endregion

#region Enemies and items
public class EnemyAI : MonoBehaviour
{
    public bool isEnemyDead;
}

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling }

public class Battery
{
    public float charge = 1f;
}

public class GrabbableObject : MonoBehaviour
{
    public bool isBeingUsed;
    public Battery insertedBattery = new Battery();
}

public class FlashlightItem : GrabbableObject
{
    public void SwitchFlashlight(bool on) => isBeingUsed = on;
}
#endregion

#region Doors
public class DoorLock : MonoBehaviour
{
    public bool isLocked;

    // The server's side of the request; the trigger's animation then opens the door.
    public void OpenDoorAsEnemyServerRpc() => World.Print($"[PORTA] Pedido do inimigo para abrir {gameObject.name} em {transform.position}");
}

public class AnimatedObjectTrigger : MonoBehaviour
{
    public bool boolValue;

    public void TriggerAnimation(PlayerControllerB playerWhoTriggered)
    {
        boolValue = !boolValue;
        World.Print($"[PORTA] {gameObject.name} em {transform.position} {(boolValue ? "aberta" : "fechada")}");
    }
}
#endregion

namespace GameNetcodeStuff
{
    #region Players
    public class PlayerControllerB : MonoBehaviour
    {
        public string playerUsername;
        public ulong playerClientId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public bool isInsideFactory = true;
        public Transform playerEye;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default(Vector3))
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            World.Print($"[MORTE] {playerUsername} morreu ({causeOfDeath}, impulso {bodyVelocity.magnitude:F2})");
        }
    }
    #endregion
}
