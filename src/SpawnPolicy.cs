/*
 * Decides which character cards may spawn during an active trial and builds safe replacement
 * cards. Suitable checks a master prefab for mass, hurtboxes, champion status and the flying and
 * allow-list rules, caching each answer per scene. SafeCard clones a suitable card, or the
 * Lemurian fallback, with elite traits stripped when elites are suppressed. Filter and
 * SafeDirectorCard build on SafeCard to produce cached, filtered pools, and Normalize rewrites the
 * director's current card and elite state. ClearScene empties every cache and destroys the
 * generated clones; the fallback card loads asynchronously, with a blocking path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace TrialSpawnGuard;

static class SpawnPolicy
{
    /// <summary>
    /// Body names compared case-sensitively, taken from the AllowedBodyNames setting.
    /// </summary>
    private static HashSet<string> allowed;
    /// <summary>
    /// Maps each source card to its clone, so a source is cloned at most once per scene.
    /// </summary>
    private static readonly Dictionary<SpawnCard,CharacterSpawnCard> copies = new();
    /// <summary>
    /// Caches the non-fallback answer per master prefab until ClearScene runs.
    /// </summary>
    private static readonly Dictionary<GameObject,bool> suitability = new();
    /// <summary>
    /// Keyed by the original selection object, so each director pool is filtered once per scene.
    /// </summary>
    private static readonly Dictionary<WeightedSelection<DirectorCard>,WeightedSelection<DirectorCard>> pools = new();
    /// <summary>
    /// Every clone made here. SafeCard returns these as they are, and ClearScene destroys them.
    /// </summary>
    private static readonly HashSet<SpawnCard> generated = new();
    private static readonly FieldInfo currentCard=AccessTools.Field(typeof(CombatDirector),"currentMonsterCard");
    private static readonly FieldInfo currentTier=AccessTools.Field(typeof(CombatDirector),"currentActiveEliteTier");
    private static readonly FieldInfo currentElite=AccessTools.Field(typeof(CombatDirector),"currentActiveEliteDef");
    private static readonly MethodInfo clone=AccessTools.Method(typeof(object),"MemberwiseClone");
    /// <summary>
    /// Cost multiplier 1, an elite list holding one null entry, and available under any rules.
    /// Normalize installs it so that no elite tier applies.
    /// </summary>
    internal static readonly CombatDirector.EliteTierDef NormalTier=new(){costMultiplier=1f,eliteTypes=new EliteDef[1],canSelectWithoutAvailableEliteDef=true,isAvailable=rules=>true};
    private static CharacterSpawnCard fallbackSource;
    private static AsyncOperationHandle<CharacterSpawnCard> fallbackHandle;
    private static bool fallbackLoaded;

    /// <summary>
    /// For example, " BeetleBody, ,ImpBody" becomes {BeetleBody, ImpBody}, because entries are
    /// trimmed and empty ones dropped.
    /// </summary>
    internal static void Initialize(string bodies) =>
        allowed=new HashSet<string>(bodies.Split(',').Select(s=>s.Trim()).Where(s=>s.Length>0),StringComparer.Ordinal);

    internal static void BeginFallbackLoad()
    {
        // A valid handle means a load was already started, so only one request is made.
        if (fallbackHandle.IsValid()) return;
        fallbackHandle=Addressables.LoadAssetAsync<CharacterSpawnCard>("RoR2/Base/Lemurian/cscLemurian.asset");
        fallbackHandle.Completed+=handle=>
        {
            fallbackSource=handle.Result;
            // Unity's bool conversion turns a null or destroyed result into false.
            fallbackLoaded=fallbackSource;
            if (!fallbackLoaded) Plugin.Warn("Native fallback card could not be loaded.");
        };
    }

    internal static void LoadFallback()
    {
        if (fallbackLoaded) return;
        BeginFallbackLoad();
        // Blocks until the asset is loaded. This path is used when a fallback is needed before the
        // asynchronous load finishes.
        fallbackSource=fallbackHandle.WaitForCompletion();
        fallbackLoaded=fallbackSource;
        if (!fallbackLoaded) throw new InvalidOperationException("Could not load the native Lemurian fallback card.");
    }

    internal static bool Suitable(GameObject masterPrefab,bool fallback=false)
    {
        if (!masterPrefab) return false;
        // Fallback checks skip the cache and are never stored, because they ignore the flying and
        // allow-list rules.
        if (!fallback && suitability.TryGetValue(masterPrefab,out bool known)) return known;
        var master=masterPrefab.GetComponent<CharacterMaster>();
        var body=master && master.bodyPrefab ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
        var motor=body ? body.GetComponent<CharacterMotor>() : null;
        var model=body ? body.GetComponent<ModelLocator>() : null;
        var rigidbody=body ? body.GetComponent<RigidbodyMotor>() : null;
        // Flying means a rigidbody motor with no CharacterMotor, or a CharacterMotor that is
        // flying or wants flight.
        bool flying=body && (!motor && rigidbody || motor && (motor.isFlying || motor.flightParameters.CheckShouldUseFlight()));
        // Movable requires a positive mass, taken from the CharacterMotor or else from the
        // Rigidbody.
        bool movable=motor ? motor.mass>0f : rigidbody && body.GetComponent<Rigidbody>() && body.GetComponent<Rigidbody>().mass>0f;
        // For example, BeetleBody passes as an allowed ground body. A flying body passes only with
        // SceneFlying, and an unlisted ground body only with SceneOther.
        bool result=body && movable && (fallback || !flying || Plugin.Instance.SceneFlying) &&
            !body.isChampion && (body.bodyFlags&(CharacterBody.BodyFlags)65536)==0 && model && model.modelTransform &&
            model.modelTransform.GetComponentInChildren<HurtBoxGroup>(true) &&
            (fallback || (flying ? Plugin.Instance.SceneFlying : Plugin.Instance.SceneOther || allowed.Contains(body.name)));
        if (!fallback) suitability[masterPrefab]=result;
        return result;
    }

    internal static bool Suitable(SpawnCard card)
    {
        // Non-ground node graphs are accepted only while flying monsters are allowed.
        return card is CharacterSpawnCard && (card.nodeGraphType==MapNodeGroup.GraphType.Ground || Plugin.Instance.SceneFlying) && Suitable(card.prefab);
    }

    internal static bool IsEliteEquipment(EquipmentIndex index)
    {
        if (index==EquipmentIndex.None) return false;
        var equipment=EquipmentCatalog.GetEquipmentDef(index);
        // Equipment counts as elite when its passive buff is an elite buff.
        return equipment && equipment.passiveBuffDef && equipment.passiveBuffDef.isElite;
    }

    internal static CharacterSpawnCard SafeCard(SpawnCard source)
    {
        // Prevents a clone from being cloned again when a card passes through several patches.
        if (generated.Contains(source)) return (CharacterSpawnCard)source;
        if (source && copies.TryGetValue(source,out var copy)) return copy;
        // A null or unsuitable source gets a clone of the fallback. A null source is not cached,
        // so each such call makes a new clone.
        var original=Suitable(source) ? (CharacterSpawnCard)source : Fallback();
        var safe=UnityEngine.Object.Instantiate(original);
        safe.name=original.name+"_TrialSpawnGuard";
        // With elites suppressed, the clone forbids elites; otherwise it keeps the original's
        // setting.
        safe.noElites=Plugin.Instance.SceneElites ? original.noElites : true;
        // Elite equipment entries become null while the array keeps its length.
        safe.equipmentToGrant=original.equipmentToGrant.Select(e=>Plugin.Instance.SceneElites || !e || !IsEliteEquipment(e.equipmentIndex) ? e : null).ToArray();
        generated.Add(safe);
        if (source) copies[source]=safe;
        Plugin.Trace("CARD " + (source ? source.name : "empty") + " -> " + safe.name);
        return safe;
    }

    private static CharacterSpawnCard Fallback()
    {
        if (!fallbackLoaded) LoadFallback();
        // Throws if the fallback fails the movement checks. The exception surfaces in whichever
        // patched game method asked for it.
        if (!Suitable(fallbackSource.prefab,true)) throw new InvalidOperationException("Native fallback does not satisfy movement checks.");
        return fallbackSource;
    }

    internal static GameObject FallbackMaster() => Fallback().prefab;

    internal static DirectorCard SafeDirectorCard(DirectorCard source)
    {
        // A missing card becomes a fallback clone with weight 1 and standard spawn distance.
        if (source==null) return new DirectorCard{spawnCard=SafeCard(null),selectionWeight=1,spawnDistance=DirectorCore.MonsterSpawnDistance.Standard};
        // A shallow copy made through the protected MemberwiseClone, invoked by reflection, so the
        // original card is not modified.
        var safe=(DirectorCard)clone.Invoke(source,null);
        safe.spawnCard=SafeCard(source.GetSpawnCard());
        if (!Plugin.Instance.SceneElites)
        {
            safe.isExclusivelyElite=false;
            safe.eliteDef=null;
        }
        return safe;
    }

    internal static WeightedSelection<DirectorCard> Filter(WeightedSelection<DirectorCard> original)
    {
        if (original!=null && pools.TryGetValue(original,out var existing)) return existing;
        var filtered=new WeightedSelection<DirectorCard>(8);
        if (original!=null) for (int i=0;i<original.Count;i++)
        {
            var slot=original.GetChoice(i);
            // Keeps positive-weight, available, suitable cards and carries over their original
            // weights.
            if (slot.weight>0f && slot.value!=null && slot.value.IsAvailable() && Suitable(slot.value.GetSpawnCard()))
                filtered.AddChoice(SafeDirectorCard(slot.value),slot.weight);
        }
        // Never returns an empty pool. A pool holding only disallowed flying cards, for example,
        // becomes a single fallback card with weight 1.
        if (filtered.Count==0)
        {
            filtered.AddChoice(SafeDirectorCard(null),1f);
            Plugin.Trace("EMPTY_POOL: using native ground Lemurian");
        }
        if (original!=null) pools[original]=filtered;
        return filtered;
    }
    internal static bool Protect(CombatDirector director) => Plugin.Active && director && Plugin.Hostile(director.teamIndex);

    internal static void Normalize(CombatDirector director,bool replaceCard)
    {
        if (!Protect(director)) return;
        if (replaceCard)
        {
            // Replaces the current card when its spawn card is not a generated clone or when it
            // still carries elite flags.
            if (currentCard.GetValue(director) is DirectorCard card && (!generated.Contains(card.GetSpawnCard()) || card.isExclusivelyElite || card.eliteDef))
                currentCard.SetValue(director,SafeDirectorCard(card));
        }
        if (!Plugin.SuppressElites) return;
        // Installs the neutral tier and clears every elite override field, so the next spawn takes
        // no elite type.
        currentTier.SetValue(director,NormalTier);
        currentElite.SetValue(director,null);
        director.ActiveEliteDefOverride=null;
        director.ActiveEliteDefOverrideCostMultiplier=-1f;
    }

    internal static void ClearScene()
    {
        pools.Clear();
        copies.Clear();
        suitability.Clear();
        // Skips clones that Unity has already destroyed.
        foreach (var card in generated) if (card) UnityEngine.Object.Destroy(card);
        generated.Clear();
    }

    internal static void Dispose()
    {
        ClearScene();
        // Releases the Addressables handle and resets the loaded state, so a later load would
        // start over.
        if (fallbackHandle.IsValid()) Addressables.Release(fallbackHandle);
        fallbackLoaded=false;
        fallbackSource=null;
    }
}
