// Stand-in for the game (namespace RoR2): plain bodies for the members the mod reads, writes and
// patches, enough for the example to play a run with its stages, trials, directors and quests.
// Not the game. Patched members are kept from being inlined, so a patch is seen by every caller.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.Navigation;
using RoR2.Quests;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void }
    public enum BuffIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }

    public static class RoR2Application
    {
        public static Action onLoad;
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public static event Action<Run> onRunDestroyGlobal;
        private void Awake() => instance = this;
        private void OnDestroy()
        {
            instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }
    }

    public static class Language
    {
        public static string currentLanguageName = "en";
        // The stand-in game holds no strings of its own: a token reads as itself and is not registered.
        [MethodImpl(MethodImplOptions.NoInlining)] public static string GetString(string token) => token;
        [MethodImpl(MethodImplOptions.NoInlining)] public static string GetString(string token, string language) => token;
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool TokenIsRegistered(string token) => false;
    }

    public static class InstanceTracker
    {
        private static class Instances<T> { public static readonly List<T> list = new(); }
        public static void Add<T>(T instance) => Instances<T>.list.Add(instance);
        public static List<T> GetInstancesList<T>() => Instances<T>.list;
    }

    public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex; }
    public class PlayerCharacterMasterController : MonoBehaviour { }
    public class ModelLocator : MonoBehaviour { public Transform modelTransform; }
    public class HurtBoxGroup : MonoBehaviour { }
    public class RigidbodyMotor : MonoBehaviour { }

    public class CharacterMotor : MonoBehaviour
    {
        public struct FlightParameters
        {
            public bool useFlight;
            public bool CheckShouldUseFlight() => useFlight;
        }
        public bool isFlying;
        public float mass;
        public FlightParameters flightParameters;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public TeamIndex teamIndex;
        public GameObject bodyPrefab;
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags] public enum BodyFlags : uint { None = 0 }
        public bool isChampion, isPlayerControlled;
        public BodyFlags bodyFlags;
        public readonly Dictionary<BuffIndex, int> buffs = new();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetBuffCount(BuffIndex buffType, int newCount) => buffs[buffType] = newCount;
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex;
        public bool isElite;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex;
        public BuffDef passiveBuffDef;
    }

    public class EliteDef : ScriptableObject { public EquipmentDef eliteEquipmentDef; }

    public static class BuffCatalog
    {
        public static readonly List<BuffDef> buffDefs = new();
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffDefs.Find(def => def.buffIndex == buffIndex);
    }

    public static class EquipmentCatalog
    {
        public static readonly List<EquipmentDef> equipmentDefs = new();
        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex) => equipmentDefs.Find(def => def.equipmentIndex == equipmentIndex);
    }

    public struct EquipmentState { public EquipmentIndex equipmentIndex; }
    /// <summary>
    /// Where an equipment goes; the stand-in's inventory has one slot.
    /// </summary>
    public struct EquipmentLocation { }

    public class Inventory : MonoBehaviour
    {
        public EquipmentState currentEquipmentState = new() { equipmentIndex = EquipmentIndex.None };
        public void SetEquipmentIndex(EquipmentIndex equipmentIndex)
        {
            var state = new EquipmentState { equipmentIndex = equipmentIndex };
            var location = new EquipmentLocation();
            SetEquipmentInternal(ref state, ref location);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetEquipmentInternal(ref EquipmentState equipmentState, ref EquipmentLocation equipmentLocation)
        {
            currentEquipmentState = equipmentState;
            return true;
        }
    }

    public class SpawnCard : ScriptableObject
    {
        public enum EliteRules { Default }
        public GameObject prefab;
        public MapNodeGroup.GraphType nodeGraphType;
        public int directorCreditCost;
    }

    public class CharacterSpawnCard : SpawnCard
    {
        public bool noElites;
        public EquipmentDef[] equipmentToGrant = new EquipmentDef[0];
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight;
        public DirectorCore.MonsterSpawnDistance spawnDistance;
        public bool isExclusivelyElite;
        public EliteDef eliteDef;
        public int cost => spawnCard.directorCreditCost;
        public SpawnCard GetSpawnCard() => spawnCard;
        // Every card of the stand-in's content is unlocked.
        public bool IsAvailable() => true;
    }

    public class WeightedSelection<T>
    {
        public struct ChoiceInfo { public T value; public float weight; }
        private readonly List<ChoiceInfo> choices;
        public WeightedSelection(int capacity = 8) { choices = new List<ChoiceInfo>(capacity); }
        public int Count => choices.Count;
        public ChoiceInfo GetChoice(int i) => choices[i];
        public void AddChoice(T value, float weight) => choices.Add(new ChoiceInfo { value = value, weight = weight });
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public TeamIndex? teamIndexOverride;
        public GameObject summonerBodyObject;
    }

    public class DirectorCore : MonoBehaviour
    {
        public enum MonsterSpawnDistance { Standard }
        public static DirectorCore instance;
        private void Awake() => instance = this;
        /// <summary>
        /// This stub always instantiates the card's prefab without placing it, so it never returns
        /// null. The game's DirectorCore returns null when a card cannot be placed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest)
        {
            var spawned = Instantiate(directorSpawnRequest.spawnCard.prefab);
            var master = spawned.GetComponent<CharacterMaster>();
            if (master && directorSpawnRequest.teamIndexOverride != null) master.teamIndex = directorSpawnRequest.teamIndexOverride.Value;
            return spawned;
        }
    }

    public class MasterSummon
    {
        public GameObject masterPrefab, summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public object loadout;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CharacterMaster Perform()
        {
            var master = UnityEngine.Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
            master.teamIndex = teamIndexOverride ?? (summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>().teamComponent.teamIndex : master.teamIndex);
            return master;
        }
    }

    /// <summary>
    /// Waves take a card and the dearest available elite tier; a spawn goes through the director
    /// core and gives the monster its elite's equipment.
    /// </summary>
    public class CombatDirector : MonoBehaviour
    {
        public class EliteTierDef
        {
            public float costMultiplier;
            public EliteDef[] eliteTypes;
            public bool canSelectWithoutAvailableEliteDef;
            public Func<SpawnCard.EliteRules, bool> isAvailable;
        }
        public struct SpawnArgs
        {
            public SpawnCard spawnCard;
            public EliteDef eliteDef;
            public float valueMultiplier;
        }
        public static EliteTierDef[] eliteTiers = new EliteTierDef[0];
        public TeamIndex teamIndex = TeamIndex.Monster;
        public WeightedSelection<DirectorCard> monsterCards = new();
        public DirectorCard currentMonsterCard;
        public EliteTierDef currentActiveEliteTier;
        public EliteDef currentActiveEliteDef, ActiveEliteDefOverride;
        public float ActiveEliteDefOverrideCostMultiplier = -1f;
        public bool isHalcyonShrineSpawn;

        public WeightedSelection<DirectorCard> finalMonsterCardsSelection { [MethodImpl(MethodImplOptions.NoInlining)] get => monsterCards; }
        public int mostExpensiveMonsterCostInDeck
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                var selection = finalMonsterCardsSelection;
                int cost = 0;
                for (int i = 0; i < selection.Count; i++) cost = Math.Max(cost, selection.GetChoice(i).value.cost);
                return (int)(cost * GetNextActiveEliteMultiplier());
            }
        }
        private EliteTierDef NextTier() => eliteTiers.LastOrDefault(tier => tier.isAvailable(SpawnCard.EliteRules.Default));
        [MethodImpl(MethodImplOptions.NoInlining)] public float GetNextActiveEliteMultiplier() => NextTier()?.costMultiplier ?? 1f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetEliteType()
        {
            currentActiveEliteTier = NextTier();
            currentActiveEliteDef = currentActiveEliteTier?.eliteTypes[0];
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PrepareNewMonsterWave(DirectorCard monsterCard)
        {
            currentMonsterCard = monsterCard;
            ResetEliteType();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject AttemptSpawnOnTarget(Transform spawnTarget) =>
            Spawn(new SpawnArgs { spawnCard = currentMonsterCard.spawnCard, eliteDef = currentActiveEliteDef, valueMultiplier = currentActiveEliteTier?.costMultiplier ?? 1f });
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject Spawn(SpawnArgs spawnArgs)
        {
            var spawned = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest { spawnCard = spawnArgs.spawnCard, teamIndexOverride = teamIndex });
            if (spawnArgs.eliteDef) spawned.GetComponent<Inventory>().SetEquipmentIndex(spawnArgs.eliteDef.eliteEquipmentDef.equipmentIndex);
            return spawned;
        }
    }

    public class TrialController : MonoBehaviour
    {
        public TrialVariantEventRelay[] trialVariants;
        /// <summary>
        /// Choosing a variant tells its relay.
        /// </summary>
        public int NetworkvariantIndex { [MethodImpl(MethodImplOptions.NoInlining)] set => trialVariants[value].OnVariantChosen(); }
    }

    public class TrialVariantEventRelay : MonoBehaviour
    {
        public struct NotificationInfo { public string nameToken; }
        public NotificationInfo trialVariantNotificationInfo;
        public string customName;
        public UnityEvent onVariantBegin = new(), prepareSceneForVariant = new();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnVariantChosen()
        {
            prepareSceneForVariant.Invoke();
            onVariantBegin.Invoke();
        }
    }

    public class QuestStarter : MonoBehaviour
    {
        public Type quest;
        public QuestRunner runner;
        public void StartQuest() => runner.SetNewQuest((BaseQuest)Activator.CreateInstance(quest));
    }
}

namespace RoR2.Navigation
{
    public class MapNodeGroup
    {
        public enum GraphType { Ground, Air }
    }
}

namespace RoR2.Artifacts
{
    /// <summary>
    /// Honor: each promotion gives the master its elite's equipment. The stand-in's runs have Honor on.
    /// </summary>
    public static class EliteOnlyArtifactManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void PromoteIfHonor(CharacterMaster master, EliteDef eliteDef) => Promote(master, eliteDef);
        [MethodImpl(MethodImplOptions.NoInlining)] public static void PromoteIfHonorAndApplyStats(CharacterMaster master, EliteDef eliteDef) => Promote(master, eliteDef);
        [MethodImpl(MethodImplOptions.NoInlining)] public static void PromoteAndApplyStats(CharacterMaster master, EliteDef eliteDef) => Promote(master, eliteDef);
        private static void Promote(CharacterMaster master, EliteDef eliteDef) => master.GetComponent<Inventory>().SetEquipmentIndex(eliteDef.eliteEquipmentDef.equipmentIndex);
    }
}

namespace RoR2.Quests
{
    public class BaseQuest
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEnter() { }
    }

    public class QuestRunner : NetworkBehaviour
    {
        public BaseQuest quest;
        // One process plays the host and then a client; only the host's runners are tracked, as a
        // client's copies are tracked in the client's own process.
        private void Awake() { if (NetworkServer.active) InstanceTracker.Add(this); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetNewQuest(BaseQuest newQuest)
        {
            quest = newQuest;
            newQuest.OnEnter();
        }
    }
}

namespace RoR2.Quests.TrialQuests
{
    public class TrialQuestSurvivorMonstersIntoRifts : BaseQuest
    {
        public int killsRequired = 20;
        [MethodImpl(MethodImplOptions.NoInlining)] public override void OnEnter() => base.OnEnter();
    }

    public class TrialQuestSurvivorMonstersOffMap : BaseQuest
    {
        public int killQuota = 20;
        [MethodImpl(MethodImplOptions.NoInlining)] public override void OnEnter() => base.OnEnter();
    }
}
