/*
 * Harmony patches that connect the game's trial and spawn code to Plugin and SpawnPolicy. Three
 * hooks start a trial scope: variant selection, quest scheduling, and a quest's OnEnter. Each hook
 * calls Plugin.Activate, which ignores repeat calls in the same scene. Once a scope is active, the
 * CombatDirector patches filter the monster pool, swap chosen cards and flatten elite tiers for
 * hostile directors. The DirectorCore and MasterSummon patches catch spawns that bypass the
 * director. The promotion, equipment and buff patches keep hostile characters from gaining elite
 * status while elites are suppressed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrialSpawnGuard
{
    /// <summary>
    /// Hooks the networked setter of the variant index. The bounds check skips values such as -1 or
    /// values past the end of trialVariants.
    /// </summary>
    [HarmonyPatch(typeof(TrialController),"set_NetworkvariantIndex")]
    internal static class VariantIndexPatch{ [HarmonyPrefix][HarmonyPriority(Priority.First)] private static void Prefix(TrialController __instance,int value){if(value>=0&&value<__instance.trialVariants.Length)Plugin.InspectVariant(__instance.trialVariants[value]);} }
    [HarmonyPatch(typeof(TrialVariantEventRelay),"OnVariantChosen")]
    internal static class VariantPatch{ [HarmonyPrefix][HarmonyPriority(Priority.First)] private static void Prefix(TrialVariantEventRelay __instance){Plugin.InspectVariant(__instance);} }
    /// <summary>
    /// Uses the scene of the runner's GameObject, so activation is tied to the scene that owns the
    /// quest.
    /// </summary>
    [HarmonyPatch(typeof(RoR2.Quests.QuestRunner),"SetNewQuest")]
    internal static class QuestPatch{ private static void Prefix(RoR2.Quests.QuestRunner __instance,RoR2.Quests.BaseQuest newQuest){if(newQuest!=null)Plugin.Activate(newQuest.GetType(),__instance.gameObject.scene,"quest scheduled");} }
    [HarmonyPatch]
    internal static class EnterPatch
    {
        /// <summary>
        /// Both trial quest types share one prefix through their OnEnter methods.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(RoR2.Quests.TrialQuests.TrialQuestSurvivorMonstersIntoRifts),"OnEnter");yield return AccessTools.Method(typeof(RoR2.Quests.TrialQuests.TrialQuestSurvivorMonstersOffMap),"OnEnter");}
        /// <summary>
        /// Activate runs first, so the scene snapshot is in place before QuotaSync.Apply receives
        /// the quest.
        /// </summary>
        private static void Prefix(RoR2.Quests.BaseQuest __instance){Plugin.Activate(__instance.GetType(),SceneManager.GetActiveScene(),"quest entered");QuotaSync.Apply(__instance);}
    }
    /// <summary>
    /// Runs last among postfixes and replaces the getter's result with the cached, filtered pool.
    /// </summary>
    [HarmonyPatch(typeof(CombatDirector),"get_finalMonsterCardsSelection")]
    internal static class PoolPatch{ [HarmonyPostfix][HarmonyPriority(Priority.Last)] private static void Postfix(CombatDirector __instance,ref WeightedSelection<DirectorCard> __result){if(SpawnPolicy.Protect(__instance))__result=SpawnPolicy.Filter(__result);} }
    [HarmonyPatch(typeof(CombatDirector),"PrepareNewMonsterWave")]
    internal static class WavePatch
    {
        /// <summary>
        /// The card chosen for the new wave is swapped for a safe copy before the wave is prepared.
        /// </summary>
        private static void Prefix(CombatDirector __instance,ref DirectorCard monsterCard){if(SpawnPolicy.Protect(__instance))monsterCard=SpawnPolicy.SafeDirectorCard(monsterCard);}
        /// <summary>
        /// After preparation, the director's stored card and elite tier are rewritten again.
        /// </summary>
        private static void Postfix(CombatDirector __instance){SpawnPolicy.Normalize(__instance,true);}
    }
    [HarmonyPatch(typeof(CombatDirector),"ResetEliteType")] internal static class ResetElitePatch{ private static void Postfix(CombatDirector __instance){SpawnPolicy.Normalize(__instance,false);} }
    [HarmonyPatch(typeof(CombatDirector),"AttemptSpawnOnTarget")] internal static class AttemptPatch{ private static void Prefix(CombatDirector __instance){SpawnPolicy.Normalize(__instance,true);} }
    /// <summary>
    /// Returning 1 and skipping the original keeps elite cost from raising spawn cost while elites
    /// are suppressed.
    /// </summary>
    [HarmonyPatch(typeof(CombatDirector),"GetNextActiveEliteMultiplier")]
    internal static class CostPatch{ private static bool Prefix(CombatDirector __instance,ref float __result){if(!SpawnPolicy.Protect(__instance)||!Plugin.SuppressElites)return true;__result=1f;return false;} }
    [HarmonyPatch(typeof(CombatDirector),"get_mostExpensiveMonsterCostInDeck")]
    internal static class DeckCostPatch
    {
        /// <summary>
        /// Reads the pool through the patched getter, so the filtered pool is used. The result is
        /// the highest card cost, with a floor of 1; for example, costs 10, 28 and 40 give 40.
        /// </summary>
        private static bool Prefix(CombatDirector __instance,ref int __result){if(!SpawnPolicy.Protect(__instance)||!Plugin.SuppressElites)return true;var selection=(WeightedSelection<DirectorCard>)AccessTools.Property(typeof(CombatDirector),"finalMonsterCardsSelection").GetValue(__instance);__result=1;for(int i=0;i<selection.Count;i++)__result=Math.Max(__result,selection.GetChoice(i).value.cost);return false;}
    }
    [HarmonyPatch(typeof(CombatDirector),"Spawn",new Type[]{typeof(CombatDirector.SpawnArgs)})]
    internal static class DirectorSpawnPatch
    {
        private static readonly FieldInfo halcyon=AccessTools.Field(typeof(CombatDirector),"isHalcyonShrineSpawn");
        // __state stays null when nothing is changed. Otherwise it holds the halcyon flag, which
        // is cleared for the duration of the spawn.
        private static void Prefix(CombatDirector __instance,ref CombatDirector.SpawnArgs spawnArgs,out bool? __state){__state=null;if(!SpawnPolicy.Protect(__instance))return;spawnArgs.spawnCard=SpawnPolicy.SafeCard(spawnArgs.spawnCard);if(!Plugin.SuppressElites)return;spawnArgs.eliteDef=null;spawnArgs.valueMultiplier=1f;__state=(bool)halcyon.GetValue(__instance);halcyon.SetValue(__instance,false);}
        // A finalizer runs even if Spawn throws, so the saved flag is always restored while the
        // director still exists.
        private static void Finalizer(CombatDirector __instance,bool? __state){if(__state.HasValue&&__instance)halcyon.SetValue(__instance,__state.Value);}
    }
    /// <summary>
    /// Covers character spawns that do not go through a CombatDirector. The team comes from
    /// TeamFor's fallback order.
    /// </summary>
    [HarmonyPatch(typeof(DirectorCore),nameof(DirectorCore.TrySpawnObject))]
    internal static class RequestPatch{ private static void Prefix(DirectorSpawnRequest directorSpawnRequest){if(!Plugin.Active||directorSpawnRequest==null||!(directorSpawnRequest.spawnCard is CharacterSpawnCard))return;if(Plugin.Hostile(Plugin.TeamFor(directorSpawnRequest.spawnCard.prefab,directorSpawnRequest.teamIndexOverride,directorSpawnRequest.summonerBodyObject)))directorSpawnRequest.spawnCard=SpawnPolicy.SafeCard(directorSpawnRequest.spawnCard);} }
    /// <summary>
    /// An unsuitable hostile master is replaced by the fallback master, and its loadout is cleared
    /// along with the swap.
    /// </summary>
    [HarmonyPatch(typeof(MasterSummon),"Perform")]
    internal static class SummonPatch{ private static void Prefix(MasterSummon __instance){if(!Plugin.Active||!Plugin.Hostile(Plugin.TeamFor(__instance.masterPrefab,__instance.teamIndexOverride,__instance.summonerBodyObject)))return;if(!SpawnPolicy.Suitable(__instance.masterPrefab,false)){Plugin.Trace("SUMMON_REPLACE "+(__instance.masterPrefab?__instance.masterPrefab.name:"null"));__instance.masterPrefab=SpawnPolicy.FallbackMaster();__instance.loadout=null;}} }
    [HarmonyPatch]
    internal static class PromotionPatch
    {
        private static IEnumerable<MethodBase> TargetMethods(){foreach(var name in new[]{"PromoteIfHonor","PromoteIfHonorAndApplyStats","PromoteAndApplyStats"})yield return AccessTools.Method(typeof(RoR2.Artifacts.EliteOnlyArtifactManager),name);}
        /// <summary>
        /// Skipping the original leaves hostile, non-player masters unpromoted while elites are
        /// suppressed.
        /// </summary>
        private static bool Prefix(CharacterMaster __0){if(!Plugin.SuppressElites||!Plugin.Hostile(__0))return true;Plugin.Trace("ELITE_PROMOTION_BLOCKED "+__0.name);return false;}
    }
    [HarmonyPatch]
    internal static class EquipmentPatch
    {
        /// <summary>
        /// Targets the overload that takes both arguments by reference.
        /// </summary>
        private static MethodBase TargetMethod(){return AccessTools.Method(typeof(Inventory),"SetEquipmentInternal",new[]{typeof(EquipmentState).MakeByRefType(),typeof(EquipmentLocation).MakeByRefType()});}
        /// <summary>
        /// Refuses elite equipment for hostile inventories by reporting false and skipping the
        /// original method.
        /// </summary>
        private static bool Prefix(Inventory __instance,in EquipmentState __0,ref bool __result){if(!Plugin.SuppressElites||!SpawnPolicy.IsEliteEquipment(__0.equipmentIndex)||!Plugin.Hostile(__instance))return true;Plugin.Trace("ELITE_EQUIPMENT_BLOCKED "+__0.equipmentIndex);__result=false;return false;}
    }
    [HarmonyPatch(typeof(CharacterBody),nameof(CharacterBody.SetBuffCount))]
    internal static class EliteBuffPatch
    {
        /// <summary>
        /// Forces elite buff counts to 0 on hostile, non-player bodies. Removals, where newCount is
        /// 0 or less, pass through unchanged.
        /// </summary>
        private static void Prefix(CharacterBody __instance,BuffIndex buffType,ref int newCount){if(!Plugin.SuppressElites||newCount<=0||!__instance.teamComponent||!Plugin.Hostile(__instance.teamComponent.teamIndex)||__instance.isPlayerControlled)return;var definition=BuffCatalog.GetBuffDef(buffType);if(definition&&definition.isElite)newCount=0;}
    }
}
