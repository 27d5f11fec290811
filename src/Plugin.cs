/*
 * Plugin entry point. Awake binds the configuration, registers translated settings with Risk of
 * Options, sets up SpawnPolicy and applies every Harmony patch in the assembly. If that setup
 * fails, the patches are removed and ready stays false. Activate copies the settings into the
 * Scene fields and records the scene handle. Active holds only while that handle matches the
 * active scene on a server with a run. A scene change or the end of a run resets the scope, so
 * edited settings apply from the next activation.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace TrialSpawnGuard
{
    [BepInPlugin(Guid,"Trial Spawn Guard",Version)]
    [BepInDependency("com.rune580.riskofoptions")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, the Risk of Options mod key and part of the mod-name token
        /// in Localization.
        /// </summary>
        public const string Guid="local.trialspawnguard";
        public const string Version="0.3.0";
        public static Plugin Instance{get;private set;}
        /// <summary>
        /// Live entries. Rifts, OffMap and Diagnostics are read on each use; the rest are read only
        /// when Activate takes its snapshot.
        /// </summary>
        internal BepInEx.Configuration.ConfigEntry<bool> Enabled,Rifts,OffMap,Diagnostics,BalanceQuota,AllowElites,AllowFlying,AllowOther;
        internal BepInEx.Configuration.ConfigEntry<string> AllowedBodies;
        /// <summary>
        /// Snapshot taken once per activation, so changes made during a trial do not affect it.
        /// </summary>
        internal bool SceneEnabled,SceneBalance,SceneElites,SceneFlying,SceneOther;
        /// <summary>
        /// A sceneHandle of -1 means no trial scope is active.
        /// </summary>
        private bool ready;private int sceneHandle=-1;private Harmony harmony;
        public string TaskKind{get;private set;}
        /// <summary>
        /// Comparing against the active scene's handle ends the scope as soon as the scene differs,
        /// even before the SceneChanged event resets it.
        /// </summary>
        public static bool Active{get{return Instance&&Instance.ready&&Instance.SceneEnabled&&NetworkServer.active&&Run.instance&&Instance.sceneHandle==SceneManager.GetActiveScene().handle;}}
        internal static bool SuppressElites{get{return Active&&!Instance.SceneElites;}}
        private void Awake()
        {
            Instance=this;
            Enabled=Config.Bind("General","Enabled",true,"开关整个 Mod。房主设置决定规则；下一次进入试炼生效，当前关卡不变。");
            Rifts=Config.Bind("Tasks","MonstersIntoRifts",true,"使用仪式头盔将敌人击入裂隙。");
            OffMap=Config.Bind("Tasks","MonstersOffMap",true,"深渊试炼：将敌人献祭给迷雾。");
            AllowedBodies=Config.Bind("Monsters","AllowedBodyNames","BeetleBody,LemurianBody,ImpBody","可用地面怪物的内部 Body 名称，逗号分隔。仍执行飞行/不可移动检查。修改后重开游戏。");
            Diagnostics=Config.Bind("Diagnostics","VerboseLogging",false,"输出过滤、替换和精英化拦截日志。");
            BalanceQuota=Config.Bind("Settings","增加任务需求数量",true,"将原生目标数量提高 50%，通常为 20 → 30，以补偿安全刷怪池降低的难度。关闭使用原版数量。下一次试炼生效。");
            AllowElites=Config.Bind("Settings","允许生成精英怪物",false,"开启后恢复原版精英生成和荣耀神器的正常效果、属性及费用；不强制每只都是精英。下一次试炼生效。");
            AllowFlying=Config.Bind("Settings","允许生成飞行怪物",false,"允许原怪物池中的常规飞行怪物，不额外添加原池没有的怪物。此类敌人可能无法献祭给迷雾。下一次试炼生效。");
            AllowOther=Config.Bind("Settings","允许生成其他怪物",false,"允许三种安全名单以外的其他常规地面怪物，仍排除明显不可移动和首领单位。飞行怪由独立选项控制。下一次试炼生效。");
            // Runs outside the try block, so a bad translation throws out of Awake before any
            // patch is applied.
            Localization.Initialize();
            // Each entry uses token n for its name and n+1 for its description; for example,
            // AllowOther uses 11 and 12, the last of the 13 strings.
            AddSetting(Enabled,3); AddSetting(BalanceQuota,5); AddSetting(AllowElites,7); AddSetting(AllowFlying,9); AddSetting(AllowOther,11);
            try
            {
                SpawnPolicy.Initialize(AllowedBodies.Value);
                harmony=new Harmony(Guid);
                harmony.PatchAll(typeof(Plugin).Assembly);
                // Set only after PatchAll succeeds; both Active and Activate require it.
                ready=true;
                SceneManager.activeSceneChanged+=SceneChanged;
                Run.onRunDestroyGlobal+=RunDestroyed;
                RoR2Application.onLoad+=OnGameLoaded;
                Logger.LogInfo("Trial Spawn Guard "+Version+" ready. Task-scoped server rules; Honor state is never changed.");
            }
            catch(Exception error)
            {
                // The null check covers a failure before the Harmony instance was created.
                harmony?.UnpatchSelf(); ready=false;
                Logger.LogError("Plugin initialization failed; patches removed: "+error);
            }
        }
        private static void AddSetting(BepInEx.Configuration.ConfigEntry<bool> entry,int nameIndex)
        {
            var option=new CheckBoxOption(entry,new CheckBoxConfig{name=entry.Definition.Key,category="Trial settings"});
            ModSettingsManager.AddOption(option,Guid,"Trial Spawn Guard",Localization.Token(nameIndex),Localization.Token(nameIndex+1));
            // Every option points its category at token 1.
            ModSettingsManager.SetCategoryNameToken(Guid,option,Localization.Token(1));
        }
        private void Update(){QuotaSync.Tick();}
        /// <summary>
        /// Starts the asynchronous fallback load once game content is available, so most spawns do
        /// not need the blocking path.
        /// </summary>
        private void OnGameLoaded(){SpawnPolicy.BeginFallbackLoad();}
        private void SceneChanged(Scene oldScene,Scene newScene){ResetScope("scene changed");}
        private void RunDestroyed(Run run){ResetScope("run ended");}
        private void ResetScope(string reason)
        {
            // Logs only when a scope was actually active.
            if(sceneHandle!=-1) Logger.LogInfo("Trial restriction ended: "+reason);
            // Also drops SpawnPolicy's per-scene caches and destroys the cards it generated.
            sceneHandle=-1; TaskKind=null; SpawnPolicy.ClearScene();
        }
        internal static bool Matches(Type type)
        {
            return Instance&&((type==typeof(RoR2.Quests.TrialQuests.TrialQuestSurvivorMonstersIntoRifts)&&Instance.Rifts.Value)||(type==typeof(RoR2.Quests.TrialQuests.TrialQuestSurvivorMonstersOffMap)&&Instance.OffMap.Value));
        }
        internal static void Activate(Type type,Scene scene,string source)
        {
            // Only the server acts, only during a run, and only for trial types whose toggle is
            // on.
            if(!Instance||!Instance.ready||!NetworkServer.active||!Run.instance||!Matches(type))return;
            if(!scene.IsValid())scene=SceneManager.GetActiveScene();
            // The variant, schedule and enter hooks can all fire for one trial. Only the first
            // activation in a scene takes the snapshot.
            if(Instance.sceneHandle==scene.handle) return;
            // Clears caches left from an earlier trial before the new snapshot is taken.
            Instance.ResetScope("new trial");
            Instance.sceneHandle=scene.handle;
            // With Enabled off, the handle is still recorded, but Active stays false for the whole
            // scene.
            Instance.SceneEnabled=Instance.Enabled.Value;
            Instance.SceneBalance=Instance.BalanceQuota.Value;
            Instance.SceneElites=Instance.AllowElites.Value;
            Instance.SceneFlying=Instance.AllowFlying.Value;
            Instance.SceneOther=Instance.AllowOther.Value;
            Instance.TaskKind=type.Name;
            Instance.Logger.LogInfo("Trial restriction active: "+type.Name+" scene="+scene.name+" source="+source);
        }
        internal static void InspectVariant(TrialVariantEventRelay relay)
        {
            if(!relay||!NetworkServer.active)return;
            // The two trial kinds are recognised by different markers: a notification name token
            // or a custom name.
            if(relay.trialVariantNotificationInfo.nameToken=="QUEST_TRIAL_SURVIVORMONSTERSOFFMAP_NAME")Activate(typeof(RoR2.Quests.TrialQuests.TrialQuestSurvivorMonstersOffMap),relay.gameObject.scene,"variant token");
            if(relay.customName=="MonstersIntoRiftsVariant")Activate(typeof(RoR2.Quests.TrialQuests.TrialQuestSurvivorMonstersIntoRifts),relay.gameObject.scene,"variant id");
            // Also scans the persistent listeners of two UnityEvent fields for QuestStarter
            // targets. The null-conditional copes with a missing field.
            foreach(var field in new[]{"onVariantBegin","prepareSceneForVariant"})
            {
                var events=AccessTools.Field(typeof(TrialVariantEventRelay),field)?.GetValue(relay) as UnityEventBase;
                if(events==null)continue;
                for(int i=0;i<events.GetPersistentEventCount();i++)
                {
                    var starter=events.GetPersistentTarget(i) as QuestStarter;
                    if(starter!=null&&Matches((Type)starter.quest))Activate((Type)starter.quest,relay.gameObject.scene,"variant event");
                }
            }
        }
        internal static bool Hostile(TeamIndex team){return team==TeamIndex.Monster||team==TeamIndex.Lunar||team==TeamIndex.Void;}
        /// <summary>
        /// Player-controlled masters never count as hostile, even when they are on a hostile team.
        /// </summary>
        internal static bool Hostile(CharacterMaster master){return master&&!master.playerCharacterMasterController&&Hostile(master.teamIndex);}
        internal static bool Hostile(Inventory inventory){return inventory&&Hostile(inventory.GetComponent<CharacterMaster>());}
        /// <summary>
        /// Precedence: an explicit override first, then the summoner body's team, then the prefab
        /// master's team, and otherwise None, which is not hostile.
        /// </summary>
        internal static TeamIndex TeamFor(GameObject prefab,TeamIndex? requested,GameObject summoner)
        {
            if(requested!=null)return requested.Value;
            var body=summoner?summoner.GetComponent<CharacterBody>():null;
            if(body&&body.teamComponent)return body.teamComponent.teamIndex;
            var master=prefab?prefab.GetComponent<CharacterMaster>():null;
            return master?master.teamIndex:TeamIndex.None;
        }
        /// <summary>
        /// Emits output only when VerboseLogging is on.
        /// </summary>
        internal static void Trace(string message){if(Instance&&Instance.Diagnostics.Value)Instance.Logger.LogInfo(message);}
        internal static void Warn(string message){if(Instance)Instance.Logger.LogWarning(message);}
        private void OnDestroy()
        {
            SceneManager.activeSceneChanged-=SceneChanged;
            Run.onRunDestroyGlobal-=RunDestroyed;
            RoR2Application.onLoad-=OnGameLoaded;
            ResetScope("plugin stopped");
            // Unpatching comes before SpawnPolicy.Dispose, which releases the fallback card
            // handle.
            harmony?.UnpatchSelf(); SpawnPolicy.Dispose(); Localization.Dispose(); Instance=null;
        }
    }
}
