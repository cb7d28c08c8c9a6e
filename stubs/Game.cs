// Stand-in for the game itself (Assembly-CSharp): the classes the patches hook, each doing the plain state change the plugin relies on.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject
    {
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
    }
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public int levelID;
    public string riskLevel;
    public IntWithRarity[] dungeonFlowTypes;
}

public class IntWithRarity
{
    public int id;
    public int rarity;
}

public class IndoorMapType
{
    public DunGen.Graph.DungeonFlow dungeonFlow;
}

public class EndOfGameStats
{
    public int daysSpent;
}

public class Item : ScriptableObject
{
    public string itemName;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isInShipRoom;
    public bool isInElevator;

    public virtual void Start()
    {
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
    }
}

public class LungProp : GrabbableObject
{
    public override void Start()
    {
    }
}

public class RagdollGrabbableObject : GrabbableObject
{
    public override void Start()
    {
    }
}

public class ShotgunItem : GrabbableObject
{
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
}

public class NutcrackerEnemyAI : EnemyAI
{
    public ShotgunItem gun;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public float scrapValueMultiplier = 0.4f;
    public IndoorMapType[] dungeonFlowTypes;
    public int currentDungeonType;

    private void Awake()
    {
        Instance = this;
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    /// <summary>Host side: the last tip shown, as (header, body).</summary>
    public (string Header, string Body) LastTip;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// In this stub isWarning, useSave and prefsKey are ignored; in the game, useSave together with
    /// prefsKey lets a tip show only once.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        LastTip = (headerText, bodyText);
        System.Console.WriteLine($"[Tip] {headerText}: {bodyText}");
    }
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public StartOfRound playersManager;

    /// <summary>
    /// In this stub the call is empty, whereas the game's RPC moves the player through the
    /// entrance.
    /// </summary>
    public void TeleportPlayerClientRpc(int playerObj)
    {
    }
}

public class Terminal : NetworkBehaviour
{
    public int groupCredits;
    public int[] itemSalesPercentages = new int[10];

    public void Start()
    {
    }

    public void Update()
    {
    }

    public void BeginUsingTerminal()
    {
    }

    /// <summary>Puts every item on a sale of up to half off for the day.</summary>
    public void SetItemSales()
    {
        for (int i = 0; i < itemSalesPercentages.Length; i++)
            itemSalesPercentages[i] = Random.Range(50, 100);
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    public int timesFulfilledQuota;
    public int daysUntilDeadline = 3;
    public int quotaFulfilled;
    public int profitQuota = 130;
    public float companyBuyingRate = 1f;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// In this stub profitQuota stays unchanged, whereas the game also raises profitQuota for the
    /// next deadline.
    /// </summary>
    public void SetNewProfitQuota()
    {
        timesFulfilledQuota++;
        quotaFulfilled = 0;
        daysUntilDeadline = 3;
    }

    /// <summary>The Company pays more as the deadline comes closer: all on the last day.</summary>
    public void SetBuyingRateForDay()
    {
        companyBuyingRate = 1f / (daysUntilDeadline + 1);
    }

    public void UpdateProfitQuotaCurrentTime()
    {
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public SelectableLevel currentLevel;
    public SelectableLevel[] levels;
    public EndOfGameStats gameStats = new EndOfGameStats();
    public bool inShipPhase = true;
    public PlayerControllerB[] allPlayerScripts;

    private void Awake()
    {
        Instance = this;
    }

    public void Start()
    {
    }

    public void Update()
    {
    }

    /// <summary>The ship lands on the current level.</summary>
    public void StartGame()
    {
        inShipPhase = false;
    }

    /// <summary>The ship leaves the level for orbit.</summary>
    public void ShipHasLeft()
    {
        inShipPhase = true;
    }

    public void EndPlayersFiredSequenceClientRpc()
    {
    }

    public void PassTimeToNextDay(int connectedPlayersOnServer = 0)
    {
        gameStats.daysSpent++;
        TimeOfDay.Instance.daysUntilDeadline = System.Math.Max(0, TimeOfDay.Instance.daysUntilDeadline - 1);
    }

    public bool CanChangeLevels()
    {
        return inShipPhase;
    }

    /// <summary>Routes the ship: the credits become the given amount, then the ship arrives.</summary>
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        foreach (Terminal terminal in FindObjectsOfType<Terminal>())
            terminal.groupCredits = newGroupCreditsAmount;
        currentLevel = levels[levelID];
        ArriveAtLevel();
    }

    public void ArriveAtLevel()
    {
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public bool isHostingGame;
    public string currentSaveFileName = "LCSaveFile1";
    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }

    public void StartHost()
    {
        isHostingGame = true;
        NetworkManager.Singleton.StartHost();
    }

    /// <summary>
    /// In this stub nothing is written, whereas the game writes its save file here.
    /// </summary>
    public void SaveGame()
    {
    }

    public void ResetSavedGameValues()
    {
    }
}
