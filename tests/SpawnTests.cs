/*
 * Checks how the plug-in narrows the monster pool during a trial. Hostile spawns from wave
 * preparation, Spawn, DirectorCore and monster summons are swapped for copies of safe ground
 * monster cards named with a _TrialSpawnGuard suffix. Player summons and player-team directors
 * keep the game's choice. It also checks which cards count as safe and how the settings widen the
 * pool. Further cases cover the Lemurian fallback for an empty pool, the order in which a summon's
 * team is chosen, and that each card is copied once and the copy dies with its stage.
 */
using RoR2;
using TrialSpawnGuard;
using UnityEngine;
using Xunit;

public class SpawnTests
{
    private static CharacterBody BodyOf(CharacterSpawnCard card) => card.prefab.GetComponent<CharacterMaster>().bodyPrefab.GetComponent<CharacterBody>();

    [Fact]
    public void HostileSpawnsDuringATrialAreSafeGroundMonsters()
    {
        Loaded.Stage();
        Game.Trial.NetworkvariantIndex = 0;
        var director = Game.Director;
        // Only the final selection holds copies of the three allowed bodies; the director's own
        // cards stay as the game made them.
        Assert.Equal("cscBeetle_TrialSpawnGuard, cscLemurian_TrialSpawnGuard, cscImp_TrialSpawnGuard", Program.Pool(director.finalMonsterCardsSelection));
        Assert.Equal("cscBeetle, cscLemurian, cscImp, cscGolem, cscWisp, cscTitan", Program.Pool(director.monsterCards));
        // A wave prepared with the Wisp, a direct Imp spawn and a Titan request through
        // DirectorCore come back as a Lemurian, the Imp and a Lemurian: allowed cards keep their
        // monster, the others are swapped.
        director.PrepareNewMonsterWave(Game.Card(Game.Wisp));
        Assert.Equal("LemurianMaster", director.AttemptSpawnOnTarget(null).name);
        Assert.Equal("ImpMaster", director.Spawn(new CombatDirector.SpawnArgs { spawnCard = Game.Imp }).name);
        Assert.Equal("LemurianMaster", DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest { spawnCard = Game.Titan }).name);
        // A summon made by a monster is swapped, while one made by the player keeps its Wisp.
        var monster = Game.Body("ImpBody", TeamIndex.Monster).gameObject;
        Assert.Equal("LemurianMaster", new MasterSummon { masterPrefab = Game.Wisp.prefab, summonerBodyObject = monster }.Perform().name);
        Assert.Equal("WispMaster", new MasterSummon { masterPrefab = Game.Wisp.prefab, summonerBodyObject = Game.PlayerBody.gameObject }.Perform().name);
        // The copy is destroyed when the next stage loads, and the new stage's director uses its
        // own cards as the final selection.
        var copy = director.finalMonsterCardsSelection.GetChoice(0).value.spawnCard;
        Game.LoadStage("next");
        Assert.False(copy);
        Assert.Same(Game.Director.monsterCards, Game.Director.finalMonsterCardsSelection);
    }

    [Fact]
    public void SuitableRefusesWhatIsNotASafeGroundMonster()
    {
        Loaded.Stage();
        Game.Trial.NetworkvariantIndex = 0;
        // Each altered beetle breaks one requirement: a body flag, zero mass, a flying motor, a
        // model with no hurt boxes, or an air node graph.
        CharacterSpawnCard Beetle() => Game.Monster("Beetle", 10);
        var flagged = Beetle();
        BodyOf(flagged).bodyFlags = (CharacterBody.BodyFlags)65536;
        var immovable = Beetle();
        BodyOf(immovable).GetComponent<CharacterMotor>().mass = 0f;
        var flyingMotor = Beetle();
        BodyOf(flyingMotor).GetComponent<CharacterMotor>().isFlying = true;
        var noHurtBoxes = Beetle();
        BodyOf(noHurtBoxes).GetComponent<ModelLocator>().modelTransform = new GameObject("Model").AddComponent<Transform>();
        var airGraph = Beetle();
        airGraph.nodeGraphType = RoR2.Navigation.MapNodeGroup.GraphType.Air;
        // An unaltered beetle passes, while Golem, Wisp and Titan fail along with each altered
        // copy.
        Assert.True(SpawnPolicy.Suitable(Beetle()));
        foreach (var card in new[] { Game.Golem, Game.Wisp, Game.Titan, flagged, immovable, flyingMotor, noHurtBoxes, airGraph })
            Assert.False(SpawnPolicy.Suitable(card), card.name);
    }

    [Fact]
    public void FlyingAndOtherSettingsWidenThePool()
    {
        var plugin = Loaded.Stage();
        // With both settings on, Golem and Wisp join the pool but Titan still stays out.
        plugin.AllowFlying.Value = plugin.AllowOther.Value = true;
        Game.Trial.NetworkvariantIndex = 0;
        Assert.Equal("cscBeetle_TrialSpawnGuard, cscLemurian_TrialSpawnGuard, cscImp_TrialSpawnGuard, cscGolem_TrialSpawnGuard, cscWisp_TrialSpawnGuard", Program.Pool(Game.Director.finalMonsterCardsSelection));
    }

    [Fact]
    public void APoolWithNoAllowedMonsterGetsTheLemurian()
    {
        Loaded.Stage().Diagnostics.Value = true;
        // A list naming only an unknown body, with spaces and an empty entry, leaves no monster
        // allowed, so the pool falls back to the Lemurian and logs EMPTY_POOL.
        SpawnPolicy.Initialize(" NoSuchBody , ");
        Game.Trial.NetworkvariantIndex = 0;
        var log = Loaded.Log(() => Assert.Equal("cscLemurian_TrialSpawnGuard", Program.Pool(Game.Director.finalMonsterCardsSelection)));
        Assert.Contains("EMPTY_POOL", log);
    }

    [Fact]
    public void TeamsComeFromTheOverrideThenTheSummonerThenThePrefab()
    {
        Loaded.Stage();
        var monster = Game.Body("ImpBody", TeamIndex.Monster).gameObject;
        // An explicit team wins even over a monster summoner; without one the summoner's team is
        // used, then the prefab's, and with nothing given the team is None.
        Assert.Equal(TeamIndex.Player, Plugin.TeamFor(Game.Wisp.prefab, TeamIndex.Player, monster));
        Assert.Equal(TeamIndex.Player, Plugin.TeamFor(Game.Wisp.prefab, null, Game.PlayerBody.gameObject));
        Assert.Equal(TeamIndex.Monster, Plugin.TeamFor(Game.Wisp.prefab, null, null));
        Assert.Equal(TeamIndex.None, Plugin.TeamFor(null, null, null));
    }

    [Fact]
    public void EachCardIsCopiedOnce()
    {
        Loaded.Stage();
        Game.Trial.NetworkvariantIndex = 0;
        // SafeCard of a copy returns that same copy, and repeated reads of the final selection
        // give one object.
        var copy = SpawnPolicy.SafeCard(Game.Beetle);
        Assert.Same(copy, SpawnPolicy.SafeCard(Game.Beetle));
        Assert.Same(copy, SpawnPolicy.SafeCard(copy));
        Assert.Same(Game.Director.finalMonsterCardsSelection, Game.Director.finalMonsterCardsSelection);
    }

    [Fact]
    public void PlayerTeamDirectorsKeepTheGamesPool()
    {
        Loaded.Stage();
        Game.Trial.NetworkvariantIndex = 0;
        // A director on the player team keeps the game's cards even during a trial.
        Game.Director.teamIndex = TeamIndex.Player;
        Assert.Same(Game.Director.monsterCards, Game.Director.finalMonsterCardsSelection);
    }
}
