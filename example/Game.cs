// The game's part, played on the stand-ins: its content, a run, its stages with their director and
// trial, and a client joining the host.
using System;
using RoR2;
using RoR2.Navigation;
using RoR2.Quests;
using RoR2.Quests.TrialQuests;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public static class Game
{
    public static CharacterSpawnCard Beetle, Lemurian, Imp, Golem, Wisp, Titan;
    public static EliteDef Blazing;
    public static BuffDef BlazingBuff;
    public static CharacterBody PlayerBody;
    public static CharacterMaster Ally;
    public static CombatDirector Director;
    public static QuestRunner Runner;
    public static TrialController Trial;
    private static uint netIds;

    /// <summary>
    /// Builds the monsters, the Lemurian card in the Addressables catalog and an elite, then
    /// tells that the game has loaded.
    /// </summary>
    public static void LoadContent()
    {
        Beetle = Monster("Beetle", 10);
        Lemurian = Monster("Lemurian", 11);
        Imp = Monster("Imp", 12);
        Golem = Monster("Golem", 40);
        Wisp = Monster("Wisp", 10, flying: true);
        Titan = Monster("Titan", 600);
        Titan.prefab.GetComponent<CharacterMaster>().bodyPrefab.GetComponent<CharacterBody>().isChampion = true;
        Addressables.catalog["RoR2/Base/Lemurian/cscLemurian.asset"] = Lemurian;
        BlazingBuff = new BuffDef { name = "BlazingBuff", buffIndex = 0, isElite = true };
        var aspect = new EquipmentDef { name = "BlazingAspect", equipmentIndex = 0, passiveBuffDef = BlazingBuff };
        BuffCatalog.buffDefs.Add(BlazingBuff);
        EquipmentCatalog.equipmentDefs.Add(aspect);
        Blazing = new EliteDef { name = "Blazing", eliteEquipmentDef = aspect };
        CombatDirector.eliteTiers = new[] { new CombatDirector.EliteTierDef { costMultiplier = 6f, eliteTypes = new[] { Blazing }, isAvailable = rules => true } };
        PlayerBody = Body("PlayerBody", TeamIndex.Player);
        PlayerBody.isPlayerControlled = true;
        Master("PlayerMaster", TeamIndex.Player, PlayerBody).gameObject.AddComponent<PlayerCharacterMasterController>();
        Ally = Master("AllyMaster", TeamIndex.Player, Body("AllyBody", TeamIndex.Player));
        RoR2Application.onLoad?.Invoke();
    }

    public static CharacterBody Body(string name, TeamIndex team)
    {
        var body = new GameObject(name).AddComponent<CharacterBody>();
        body.gameObject.AddComponent<TeamComponent>().teamIndex = team;
        return body;
    }

    public static CharacterMaster Master(string name, TeamIndex team, CharacterBody body)
    {
        var master = new GameObject(name).AddComponent<CharacterMaster>();
        master.teamIndex = team;
        master.bodyPrefab = body.gameObject;
        master.gameObject.AddComponent<Inventory>();
        return master;
    }

    /// <summary>
    /// A monster that walks (a character motor) or flies (a rigidbody motor), with a model and its
    /// hurt boxes, and its spawn card.
    /// </summary>
    public static CharacterSpawnCard Monster(string name, int cost, bool flying = false)
    {
        var body = Body(name + "Body", TeamIndex.Monster);
        if (flying)
        {
            body.gameObject.AddComponent<RigidbodyMotor>();
            body.gameObject.AddComponent<Rigidbody>().mass = 50f;
        }
        else body.gameObject.AddComponent<CharacterMotor>().mass = 100f;
        var model = new GameObject(name + "Model");
        body.gameObject.AddComponent<ModelLocator>().modelTransform = model.AddComponent<Transform>();
        model.AddComponent<HurtBoxGroup>();
        var master = Master(name + "Master", TeamIndex.Monster, body);
        return new CharacterSpawnCard { name = "csc" + name, prefab = master.gameObject, directorCreditCost = cost, nodeGraphType = flying ? MapNodeGroup.GraphType.Air : MapNodeGroup.GraphType.Ground };
    }

    public static DirectorCard Card(SpawnCard card) => new() { spawnCard = card, selectionWeight = 1 };

    /// <summary>
    /// The host starts the server and a run.
    /// </summary>
    public static void StartRun()
    {
        NetworkServer.active = true;
        new GameObject("Run").AddComponent<Run>();
    }

    public static void EndRun() => UnityEngine.Object.Destroy(Run.instance.gameObject);

    /// <summary>
    /// A new stage: its director core, a hostile director with every monster in its pool, a quest
    /// runner and a trial controller with a variant of each kind.
    /// </summary>
    public static void LoadStage(string scene)
    {
        SceneManager.LoadScene(scene);
        new GameObject("DirectorCore").AddComponent<DirectorCore>();
        Director = new GameObject("CombatDirector").AddComponent<CombatDirector>();
        foreach (var card in new[] { Beetle, Lemurian, Imp, Golem, Wisp, Titan }) Director.monsterCards.AddChoice(Card(card), 1f);
        Runner = new GameObject("QuestRunner").AddComponent<QuestRunner>();
        Runner.netId = new NetworkInstanceId(++netIds);
        Trial = new GameObject("TrialController").AddComponent<TrialController>();
        Trial.trialVariants = new[]
        {
            Variant("MonstersIntoRiftsVariant", null, typeof(TrialQuestSurvivorMonstersIntoRifts)),
            Variant(null, "QUEST_TRIAL_SURVIVORMONSTERSOFFMAP_NAME", typeof(TrialQuestSurvivorMonstersOffMap)),
        };
    }

    /// <summary>
    /// A trial variant whose quest starter is wired on its begin event.
    /// </summary>
    public static TrialVariantEventRelay Variant(string customName, string nameToken, Type quest)
    {
        var relay = new GameObject("TrialVariant").AddComponent<TrialVariantEventRelay>();
        relay.customName = customName;
        relay.trialVariantNotificationInfo.nameToken = nameToken;
        var starter = relay.gameObject.AddComponent<QuestStarter>();
        starter.quest = quest;
        starter.runner = Runner;
        relay.onVariantBegin.AddPersistentListener(starter, starter.StartQuest);
        return relay;
    }

    /// <summary>
    /// A client joins the run: from here the one process plays that client, whose copy of the
    /// stage's quest runner holds the quota that the game set.
    /// </summary>
    public static QuestRunner JoinAsClient()
    {
        NetworkServer.active = false;
        NetworkClient.active = true;
        new NetworkClient().isConnected = true;
        var copy = new GameObject("QuestRunner").AddComponent<QuestRunner>();
        copy.netId = Runner.netId;
        copy.quest = (BaseQuest)Activator.CreateInstance(Runner.quest.GetType());
        ClientScene.objects[copy.netId] = copy.gameObject;
        return copy;
    }

    /// <summary>
    /// The client leaves, and the process plays the host again.
    /// </summary>
    public static void LeaveClient()
    {
        NetworkClient.allClients.Clear();
        NetworkClient.active = false;
        NetworkServer.active = true;
    }

    public static int Quota(BaseQuest quest) => quest is TrialQuestSurvivorMonstersOffMap offMap ? offMap.killQuota : ((TrialQuestSurvivorMonstersIntoRifts)quest).killsRequired;
}
