using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
#if ENABLE_PS4_MODULE
using Sony.NP;
#endif
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using System.Linq;
using KiteExternal;


public class MultiplayerPrototype : ScriptableObject
{
    [Tooltip("CaptureTheFlag settings")]
    public CaptureTheFlag captureTheFlag;
    public ParaSquadSetup paratrooperSquadSetup;
    [Tooltip("Skirmish support group settings")]
    public SkirmishSupportParams skirmishSupport;
    public HelpRequestParams helpRequest;
    public AirSupportPrices airSupportPrices;

	public float airSupportCooldownTime;
    public float trainCooldownTime;
    public float boatCooldownTime;
    public float aiParatrooperCallCooldown;
    public float aiReconCallCooldown;
    public float aiTacBomberCallCooldown;
    public float aiHeavyBomberCallCooldown;
    public float aiWaitAfterCaptureCooldown;

    public float aiClassicModeReconDelay;
    public float aiClassicModeReconDistance;
    public float aiClassicModeParatrooperDelay;
    public int aiClassicEasyRandomPriorityScatter;
    public int aiClassicNormalRandomPriorityScatter;
    public int aiClassicHardRandomPriorityScatter;

    public float skirmishAttackMoveRange;
    public GameObject capturerUnitGroupPrefab;
    public GameObject supplyUnitGroupPrefab;

    public GameObject startLocationPrefab;

    public int maxUnitsByTrain = 4;
    public int secondsInStartTime = 30;
    public TrainSetup trainSetup;

    public UnitPrototype heavyLandingCraft;

    [Header("Classic Mode")]
    public Color[] messageColors;
    public MultiplayerGeneral[] generals;

    internal Color GetReinforcementMessageColor(int groupIndex)
    {
        if (messageColors != null && messageColors.Length > 0)
        {
            return messageColors[groupIndex % messageColors.Length];
        }
        else
        {
            return Color.grey;
        }
    }

    public ReinforcementSource reinforcements;
     
    internal static MultiplayerPrototype instance
    {
        get { return MonoBehaviourSingleton<GameLogic>.instance.multiplayerPrototype; }
    }

    public int GetCooldownByAircraftType(AircraftType aircraftType)
    {
        int cooldown = 0;
        switch (aircraftType)
        {
            case AircraftType.TacBomber:
                cooldown = (int)aiTacBomberCallCooldown;
                break;
            case AircraftType.Recon:
                cooldown = (int)aiReconCallCooldown;
                break;
            case AircraftType.HeavyBomber:
                cooldown = (int)aiHeavyBomberCallCooldown;
                break;
            case AircraftType.ParatrooperPlane:
                cooldown = (int)aiParatrooperCallCooldown;
                break;
        }
        return cooldown;
    }

    public int GetAirsupportPriceByAircraftType(AircraftType aircraftType)
    {
        int price = 0;
        switch (aircraftType)
        {
            case AircraftType.Fighter:
                price = airSupportPrices.fighterPrice;
                break;
            case AircraftType.TacBomber:
                price = airSupportPrices.tacBomberPrice;
                break;
            case AircraftType.Recon:
                price = airSupportPrices.reconPrice;
                break;
            case AircraftType.HeavyBomber:
                price = airSupportPrices.heavyBomberPrice;
                break;
            case AircraftType.ParatrooperPlane:
                price = airSupportPrices.paratrooperPlanePrice;
                break;
        }
        return price;
    }

    public List<AircraftType> GetAffordableAircraftTypes(int budget)
    {
        return airSupportPrices.OrderedPrices
            .Where(op => op.price <= budget)
            .Select(op => op.aircraftType)
            .ToList();
    }

    [System.Serializable]
    public class CaptureTheFlag
    {
        public int basePrestige;
        public float prestigeTime;
        public int maxPrestige;
        public int globalFlagMax = 5;
        public int globalUnitMax = 60;
        public float[] tierThresholds = new float[] {
            0.0f,
            0.2f, 0.4f, 0.6f, 0.8f
        };

        public string flagLosingNotification;
        public string stationLosingNotification;
        public string harborLosingNotification;
    }

    [System.Serializable]
    public class FactoryItem
    {
        public UnitPrototype prototype;

        public UnitPrototype[] crewPrototypes;

        public int price;
        public float cooldown;
        public int amount;

        public string Name
        {
            get
            {
                return prototype.prototypeName;
            }
        }
    }

    [System.Serializable]
    public class ParaSquadSetup
    {
        public UnitPrototype[] germanInfantryParaSquad;
        public UnitPrototype[] germanTankParaSquad;
        public UnitPrototype[] germanSupportParaSquad;
        public UnitPrototype[] alliedInfantryParaSquad;
        public UnitPrototype[] alliedTankParaSquad;
        public UnitPrototype[] alliedSupportParaSquad;
        public UnitPrototype[] russianInfantryParaSquad;
        public UnitPrototype[] russianTankParaSquad;
        public UnitPrototype[] russianSupportParaSquad;
    }

    [System.Serializable]
    public class AirSupportPrices
    {
        public int fighterPrice;
        public int tacBomberPrice;
        public int reconPrice;
        public int heavyBomberPrice;
        public int paratrooperPlanePrice;

        public class AircraftPrice
        {
            public AircraftType aircraftType;
            public int price;

            public AircraftPrice(AircraftType type, int price)
            {
                this.aircraftType = type;
                this.price = price;
            }
        }

        private List<AircraftPrice> orderedPrices;
        public List<AircraftPrice> OrderedPrices
        {
            get
            {
                return orderedPrices ?? (orderedPrices = GetOrderedPrices());
            }
        }

        private List<AircraftPrice> GetOrderedPrices()
        {
            var prices = new List<AircraftPrice>()
            {
                new AircraftPrice(AircraftType.Fighter, fighterPrice),
                new AircraftPrice(AircraftType.TacBomber, tacBomberPrice),
                new AircraftPrice(AircraftType.Recon, reconPrice),
                new AircraftPrice(AircraftType.HeavyBomber, heavyBomberPrice),
                new AircraftPrice(AircraftType.ParatrooperPlane, paratrooperPlanePrice)
            };
            return prices.OrderBy(ap => ap.price).ToList();
        }
    }

    public AircraftPrototypes[] airplanes = new AircraftPrototypes[] { };
    [System.Serializable]
    public class SkirmishSupportParams
    {
        [Tooltip("How much supply fuel should be refilled when an AI supply unit refills a unit in need.")]
        [Range(0, 1)]
        public float fuelRefillRatio = 0.5f;
        [Tooltip("How much ammo should be refilled when an AI supply unit refills a unit in need.")]
        [Range(0, 1)]
        public float ammoRefillRatio = 0.3f;
        [Tooltip("When a unit requires support but the support units are busy, how long it should wait before the crew abandons the vehicle.")]
        public float waitForSupportTime = 20;
    }

    [System.Serializable]
    public class HelpRequestParams
    {
        public GameObject helperUnitGroupPrefab;
        [Tooltip("The time the player has to modify her team request before it gets processed.")]
        public float requestFinalizationTime = 5;
        [Tooltip("How frequent can refusal notifications be sent to the player when asking for team support.")]
        public float requestRefusalNotificationMaxFrequency = 10;
        [Tooltip("The ratio of units to leave in the main group when detaching units to a helper group.")]
        [Range(0, 1)]
        public float mainGroupRemainingUnitRatio = 0.5f;
        public int requiredMinorHelpInfantryCount = 4;
        public int requiredMediumTankCount = 1;
        public float defendWaitTime = 30;
        public float attackWaitTime = 10;
        public float moveOutOfEngagementTime = 10;
    }

    [System.Serializable]
    public class Reinforcement
    {
        public UnitPrototype prototype;
        public UnitPrototype trailer;
        public Reinforcement[] passengers;
        public int count;
        public AircraftType airSupport = AircraftType.COUNT;
    }

    [System.Serializable]
    public class ReinforcementUnits
    {
        public Reinforcement[] germanInfantry;
        public Reinforcement[] germanTank;
        public Reinforcement[] germanSupport;
        public Reinforcement[] alliedInfantry;
        public Reinforcement[] alliedTank;
        public Reinforcement[] alliedSupport;
        public Reinforcement[] russianInfantry;
        public Reinforcement[] russianTank;
        public Reinforcement[] russianSupport;
    }

    [System.Serializable]
    public class ReinforcementSource
    {
        public ReinforcementUnits classicEasy;
        public ReinforcementUnits classicMedium;
        public ReinforcementUnits classicHard;
    }
}
