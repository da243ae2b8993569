// Stand-in for the game's own classes: the fields the mod reads, and the game's part of the
// jobs: the terminal's pages, confirmation words and buying, the ship's unlocks, and stuns.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace TMPro
{
    public class TMP_InputField
    {
        public string text = "";
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public Camera gameplayCamera;
        public bool disableLookInput, disableMoveInput, inTerminalMenu;
    }
}

public class UnlockableItem
{
    public string unlockableName;
    public int unlockableType, maxNumber;
    public GameObject prefabObject;
    public bool spawnPrefab, IsPlaceable, alwaysInStock, canBeStored, alreadyUnlocked, hasBeenUnlockedByPlayer;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new();
}

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public class GrabbableObject : MonoBehaviour { }

public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb;
    public AudioClip[] flashlightClips;
    public AudioClip flashlightFlicker;
}

public class ItemCharger : MonoBehaviour
{
    public AudioSource zapAudio;
}

public class Turret : MonoBehaviour
{
    public AudioClip turretActivate, turretDeactivate, chargingSFX;
}

public class SpawnableMapObject
{
    public GameObject prefabToSpawn;
}

public class SelectableLevel : ScriptableObject
{
    public SpawnableMapObject[] spawnableMapObjects;
}

public class ManualCameraRenderer : MonoBehaviour
{
    public MeshRenderer mesh;
    public int materialIndex;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public bool canBeStunned = true;
}

public class EnemyAI : MonoBehaviour
{
    public EnemyType enemyType;
    public Transform eye;
    public bool isOutside, isEnemyDead;
    public ulong NetworkObjectId;
    public float stunNormalizedTimer;

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
        => stunNormalizedTimer = setToStunned ? setToStunTime : 0f;

    private void Update() => stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new();
    private void Awake() => Instance = this;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public Transform elevatorTransform;
    public UnlockablesList unlockablesList;
    public AllItemsList allItemsList;
    public SelectableLevel[] levels;
    public ManualCameraRenderer mapScreen;
    public PlayerControllerB localPlayerController;
    public bool inShipPhase = true;
    public int collidersAndRoomMaskAndDefault;
    public Dictionary<int, GameObject> SpawnedShipUnlockables = new();

    private void Awake() => Instance = this;

    private void Start()
    {
        LethalLib.Modules.Unlockables.AddToShip(this);
        foreach (var u in unlockablesList.unlockables) u.hasBeenUnlockedByPlayer = u.alreadyUnlocked;
    }

    /// <summary>
    /// Runs at once as a plain call; in the game it is a Netcode server RPC that reaches the host
    /// over the network.
    /// </summary>
    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount)
    {
        var u = unlockablesList.unlockables[unlockableID];
        u.hasBeenUnlockedByPlayer = true;
        if (u.spawnPrefab && u.prefabObject != null && !SpawnedShipUnlockables.ContainsKey(unlockableID))
            SpawnedShipUnlockables[unlockableID] = Object.Instantiate(u.prefabObject, elevatorTransform, false);
        var terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCreditsAmount;
    }
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public TerminalNode specialKeywordResult;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText, buyUnlockable, isConfirmationNode, overrideOptions;
    public int shipUnlockableID = -1, itemCost, playSyncedClip = -1;
    public CompatibleNoun[] terminalOptions;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords;
    public TerminalNode[] specialNodes;
}

public class Terminal : MonoBehaviour
{
    public TMPro.TMP_InputField screenText = new();
    public int textAdded, groupCredits;
    public TerminalNodesList terminalNodes;
    public TerminalNode currentNode;

    public void Type(string sentence)
    {
        StartOfRound.Instance.localPlayerController.inTerminalMenu = true;
        screenText.text += sentence;
        textAdded = sentence.Length;
        OnSubmit();
    }

    public void OnSubmit() => LoadNewNode(ParsePlayerSentence() ?? terminalNodes.specialNodes[0]);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private TerminalNode ParsePlayerSentence()
    {
        string typed = screenText.text.Substring(screenText.text.Length - textAdded).Trim().ToLowerInvariant();
        if (typed.Length == 0) return null;
        if (currentNode != null && currentNode.isConfirmationNode)
            return currentNode.terminalOptions.FirstOrDefault(o => o.noun.word.StartsWith(typed))?.result;
        return terminalNodes.allKeywords.FirstOrDefault(k => k.word == typed)?.specialKeywordResult;
    }

    public void LoadNewNode(TerminalNode node)
    {
        if (node.buyUnlockable)
        {
            if (groupCredits < node.itemCost) node = terminalNodes.specialNodes[1];
            else StartOfRound.Instance.BuyShipUnlockableServerRpc(node.shipUnlockableID, groupCredits - node.itemCost);
        }
        string text = node.displayText.Replace("[totalCost]", "$" + node.itemCost).Replace("[playerCredits]", "$" + groupCredits);
        screenText.text = node.clearPreviousText ? text : screenText.text + "\n" + text;
        textAdded = 0;
        currentNode = node;
    }

    public void QuitTerminal() => StartOfRound.Instance.localPlayerController.inTerminalMenu = false;
}
