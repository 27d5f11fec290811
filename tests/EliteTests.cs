/*
 * Checks what the plug-in does to elites during a trial. With AllowElites off, the director's
 * elite tier and def stay plain, and a spawned master gets no aspect equipment, even one set
 * later. Hostile monsters' elite buff counts read zero, while players, allies and buffs that are
 * not an elite's keep theirs. With AllowElites on, each of these paths behaves as the game's own.
 * A further test checks that the director's Halcyon shrine flag survives a spawn that throws.
 */
using System;
using RoR2;
using RoR2.Artifacts;
using TrialSpawnGuard;
using UnityEngine;
using Xunit;

public class EliteTests
{
    /// <summary>
    /// Reads the equipment held in the master's inventory; None means no aspect was given.
    /// </summary>
    private static EquipmentIndex Equipment(GameObject master) => master.GetComponent<Inventory>().currentEquipmentState.equipmentIndex;
    private static readonly EquipmentIndex Aspect = Game.Blazing.eliteEquipmentDef.equipmentIndex;

    /// <summary>
    /// A wave, a spawn with an elite, Honor's promotions, an aspect and the elite buff; gives the
    /// monster body that took the buff.
    /// </summary>
    private static CharacterBody PlayElites(CombatDirector director, out GameObject spawned)
    {
        // Each step below reaches elites by a different route, so one call exercises every path
        // the tests then assert on.
        director.PrepareNewMonsterWave(Game.Card(Game.Beetle));
        director.isHalcyonShrineSpawn = true;
        spawned = director.Spawn(new CombatDirector.SpawnArgs { spawnCard = Game.Beetle, eliteDef = Game.Blazing, valueMultiplier = 6f });
        EliteOnlyArtifactManager.PromoteIfHonorAndApplyStats(spawned.GetComponent<CharacterMaster>(), Game.Blazing);
        var monster = Game.Body("ImpBody", TeamIndex.Monster);
        monster.SetBuffCount(Game.BlazingBuff.buffIndex, 1);
        return monster;
    }

    [Fact]
    public void ElitesAreHeldBackFromHostileMonstersOnly()
    {
        Loaded.Stage();
        Game.Trial.NetworkvariantIndex = 0;
        var director = Game.Director;
        // The elite multiplier reads 1 and the deck's top cost 12, against 72 when AllowElites is
        // on in the last test.
        Assert.Equal(1f, director.GetNextActiveEliteMultiplier());
        Assert.Equal(12, director.mostExpensiveMonsterCostInDeck);
        var monster = PlayElites(director, out var spawned);
        Assert.Same(SpawnPolicy.NormalTier, director.currentActiveEliteTier);
        Assert.Null(director.currentActiveEliteDef);
        Assert.Equal(EquipmentIndex.None, Equipment(spawned));
        // The Halcyon flag set before Spawn reads true again after it.
        Assert.True(director.isHalcyonShrineSpawn);
        Assert.Equal(0, monster.buffs[Game.BlazingBuff.buffIndex]);
        // An aspect set directly on the spawned inventory afterwards is refused too, not only the
        // one Spawn would give.
        spawned.GetComponent<Inventory>().SetEquipmentIndex(Aspect);
        Assert.Equal(EquipmentIndex.None, Equipment(spawned));
        Assert.True(SpawnPolicy.SafeCard(Game.Beetle).noElites);
        // A player-team master promoted by Honor still gets the aspect: only hostile monsters are
        // held back.
        var ally = Game.Master("AllyMaster", TeamIndex.Player, Game.Body("AllyBody", TeamIndex.Player));
        EliteOnlyArtifactManager.PromoteAndApplyStats(ally, Game.Blazing);
        Assert.Equal(Aspect, Equipment(ally.gameObject));
    }

    [Fact]
    public void TheHalcyonFlagComesBackWhenTheSpawnThrows()
    {
        Loaded.Stage();
        Game.Trial.NetworkvariantIndex = 0;
        // With no DirectorCore instance the spawn throws partway through, and the flag must still
        // read true afterwards.
        DirectorCore.instance = null;
        Game.Director.isHalcyonShrineSpawn = true;
        Assert.Throws<NullReferenceException>(() => Game.Director.Spawn(new CombatDirector.SpawnArgs { spawnCard = Game.Beetle }));
        Assert.True(Game.Director.isHalcyonShrineSpawn);
    }

    [Fact]
    public void PlayersAndNonEliteBuffsPass()
    {
        Loaded.Stage();
        Game.Trial.NetworkvariantIndex = 0;
        // A buff that belongs to no elite is registered under index 1, so its count of 2 can be
        // checked.
        var plain = new BuffDef { buffIndex = (BuffIndex)1 };
        BuffCatalog.buffDefs.Add(plain);
        var monster = Game.Body("ImpBody", TeamIndex.Monster);
        monster.SetBuffCount(plain.buffIndex, 2);
        // A player-controlled body on the monster team keeps its elite buff, so the rule looks at
        // player control as well as team.
        var player = Game.Body("PlayerBody", TeamIndex.Monster);
        player.isPlayerControlled = true;
        player.SetBuffCount(Game.BlazingBuff.buffIndex, 1);
        var ally = Game.Body("AllyBody", TeamIndex.Player);
        ally.SetBuffCount(Game.BlazingBuff.buffIndex, 1);
        Assert.Equal(2, monster.buffs[plain.buffIndex]);
        Assert.Equal(1, player.buffs[Game.BlazingBuff.buffIndex]);
        Assert.Equal(1, ally.buffs[Game.BlazingBuff.buffIndex]);
    }

    [Fact]
    public void AllowElitesKeepsEveryElitePath()
    {
        // AllowElites is set before the trial starts; a change made during a trial does not reach
        // it (see LaterReportsOfTheSameTrialKeepItsSettings).
        Loaded.Stage().AllowElites.Value = true;
        Game.Trial.NetworkvariantIndex = 0;
        var director = Game.Director;
        Assert.Equal(72, director.mostExpensiveMonsterCostInDeck);
        var monster = PlayElites(director, out var spawned);
        Assert.Same(Game.Blazing, director.currentActiveEliteDef);
        Assert.Equal(Aspect, Equipment(spawned));
        Assert.Equal(1, monster.buffs[Game.BlazingBuff.buffIndex]);
        Assert.False(SpawnPolicy.SafeCard(Game.Beetle).noElites);
    }
}
