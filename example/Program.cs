// The host's part: loads the plug-in as BepInEx does and runs its frames as the engine does, then
// plays the game's part (Game) and prints what the options menu shows and what the mod did.
using System;
using System.Collections.Generic;
using System.Linq;
using RiskOfOptions;
using RoR2;
using RoR2.Artifacts;
using TrialSpawnGuard;
using UnityEngine;

/// <summary>
/// Stands in for the engine's side of the one plug-in instance. LoadPlugin fills Plugin, and Frames
/// drives Update through it, so LoadPlugin must run before Frames.
/// </summary>
public static class Host
{
    public static Plugin Plugin;

    /// <summary>
    /// Adding the component constructs the plug-in. BaseUnityPlugin's constructor reads the GUID
    /// and name from the BepInPlugin attribute to open the config file and the logger.
    /// </summary>
    public static Plugin LoadPlugin() => Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    /// <summary>
    /// Engine frames at 60 a second: time moves on, then the plug-in's Update runs.
    /// </summary>
    public static void Frames(float seconds)
    {
        // Frames run while the count is below seconds × 60, so a fractional product rounds up:
        // 0.51 seconds is 30.6 and runs 31 frames.
        for (int frame = 0; frame < seconds * 60; frame++)
        {
            // Time moves on before each Update, so every call sees a later unscaledTime. Sixty
            // frames add up to about one second.
            Time.unscaledTime += 1f / 60;
            // Update is reached by its message name, as the engine reaches it, rather than by a
            // direct call on Plugin.
            Plugin.gameObject.SendMessage("Update");
        }
    }
}

public static class Program
{
    /// <summary>
    /// What the options menu shows for the mod, each string read through the game's Language.
    /// </summary>
    public static IEnumerable<string> Menu()
    {
        // The dictionary indexer throws if nothing has been registered under the plug-in's Guid.
        // Main calls Menu only after loading the plug-in and running its frames.
        var mod = ModSettingsManager.mods[Plugin.Guid];
        yield return Language.GetString(ModSettingsManager.NameToken(Plugin.Guid)) + ": " + Language.GetString(mod.descriptionToken);
        // The category line comes from the first option alone. An empty option list throws here,
        // and all options are shown under that one category.
        yield return "  " + Language.GetString(mod.options[0].option.categoryToken);
        // Each option prints its entry's current Value, so a value read from an existing config
        // file shows instead of the default.
        foreach (var (option, nameToken, descriptionToken) in mod.options)
            yield return $"    {Language.GetString(nameToken)} = {option.entry.Value}: {Language.GetString(descriptionToken)}";
    }

    /// <summary>
    /// Card names are listed in selection order, duplicates included, and weights are ignored. An
    /// empty selection gives an empty string.
    /// </summary>
    public static string Pool(WeightedSelection<DirectorCard> pool) => string.Join(", ", Enumerable.Range(0, pool.Count).Select(i => pool.GetChoice(i).value.spawnCard.name));

    public static string Describe(GameObject master)
    {
        // An inventory whose index matches no catalog entry, such as an untouched one at
        // EquipmentIndex.None, gives null. It then prints "none" through the Unity object test
        // below.
        var equipment = EquipmentCatalog.GetEquipmentDef(master.GetComponent<Inventory>().currentEquipmentState.equipmentIndex);
        return $"{master.name} ({master.GetComponent<CharacterMaster>().teamIndex}) elite equipment: {(equipment ? equipment.name : "none")}";
    }

    /// <summary>
    /// Game.Quota casts any quest that is not the off-map kind to the rifts kind, so another quest
    /// type throws. A runner with no quest fails earlier, on GetType.
    /// </summary>
    private static void Quest(string side, RoR2.Quests.QuestRunner runner) =>
        Console.WriteLine($"{side}: {runner.quest.GetType().Name} kill quota {Game.Quota(runner.quest)}");

    public static void Main(string[] args)
    {
        // The first argument names the language. With no arguments the name is "en".
        Language.currentLanguageName = args.Length > 0 ? args[0] : "en";
        // The plug-in loads and gets 1.2 seconds of frames before any content, run or stage
        // exists, and the menu is printed from what it registered by then.
        Host.LoadPlugin();
        Host.Frames(1.2f);
        foreach (var line in Menu()) Console.WriteLine(line);
        // Content must exist before LoadStage, which fills the director's pool from the spawn
        // cards built here.
        Game.LoadContent();
        Game.StartRun();

        Console.WriteLine("\n== Stage 1: the trial controller chooses a trial of the rifts kind");
        Game.LoadStage("stage1");
        Console.WriteLine("Pool before the trial: " + Pool(Game.Director.finalMonsterCardsSelection));
        // Choosing variant 0 starts its relay, whose quest starter sets a new rifts quest on this
        // stage's runner. Quest reads that quest right after.
        Game.Trial.NetworkvariantIndex = 0;
        Quest("Host", Game.Runner);
        var director = Game.Director;
        Console.WriteLine("Pool as the game gave it: " + Pool(director.monsterCards));
        Console.WriteLine("Pool as the director sees it: " + Pool(director.finalMonsterCardsSelection));
        Console.WriteLine($"Deck's dearest cost: {director.mostExpensiveMonsterCostInDeck}, next elite multiplier: {director.GetNextActiveEliteMultiplier()}");
        // The Wisp card and an elite tier are picked first, and the wave spawn uses both. The
        // spawn target passed is null.
        director.PrepareNewMonsterWave(Game.Card(Game.Wisp));
        var wave = director.AttemptSpawnOnTarget(null);
        Console.WriteLine("Wave of Wisps brought: " + Describe(wave));
        // The halcyon flag is set before an explicit Blazing Golem spawn at a 6× value and read
        // back afterwards.
        director.isHalcyonShrineSpawn = true;
        Console.WriteLine("Blazing Golem spawn brought: " + Describe(director.Spawn(new CombatDirector.SpawnArgs { spawnCard = Game.Golem, eliteDef = Game.Blazing, valueMultiplier = 6f })));
        Console.WriteLine("Halcyon flag after the spawn: " + director.isHalcyonShrineSpawn);
        // This masterless hostile body is the summoner of the first Wisp summon and later takes
        // the Blazing buff.
        var monster = Game.Body("ImpBody", TeamIndex.Monster);
        Console.WriteLine("Hostile summon of a Wisp brought: " + Describe(new MasterSummon { masterPrefab = Game.Wisp.prefab, summonerBodyObject = monster.gameObject }.Perform().gameObject));
        Console.WriteLine("Player's summon of a Wisp brought: " + Describe(new MasterSummon { masterPrefab = Game.Wisp.prefab, summonerBodyObject = Game.PlayerBody.gameObject }.Perform().gameObject));
        // Honor promotion is tried on a monster from the wave and on the player's ally, and both
        // are described after.
        EliteOnlyArtifactManager.PromoteIfHonor(wave.GetComponent<CharacterMaster>(), Game.Blazing);
        EliteOnlyArtifactManager.PromoteIfHonor(Game.Ally, Game.Blazing);
        Console.WriteLine("Honor promoted: " + Describe(wave) + "; " + Describe(Game.Ally.gameObject));
        // A plain Golem spawn gets the Blazing aspect straight through its inventory, without a
        // director elite or Honor.
        var golem = director.Spawn(new CombatDirector.SpawnArgs { spawnCard = Game.Golem, valueMultiplier = 1f });
        golem.GetComponent<Inventory>().SetEquipmentIndex(Game.Blazing.eliteEquipmentDef.equipmentIndex);
        Console.WriteLine("A monster picked up the Blazing aspect: " + Describe(golem));
        monster.SetBuffCount(Game.BlazingBuff.buffIndex, 1);
        Game.PlayerBody.SetBuffCount(Game.BlazingBuff.buffIndex, 1);
        // The counts are read straight from the buffs dictionary, so a buff index never set on
        // that body would throw KeyNotFoundException.
        Console.WriteLine($"Blazing buff count: monster {monster.buffs[Game.BlazingBuff.buffIndex]}, player {Game.PlayerBody.buffs[Game.BlazingBuff.buffIndex]}");

        Console.WriteLine("\n== Stage 2: the trial controller chooses a trial of the off-map kind");
        Game.LoadStage("stage2");
        Game.Trial.NetworkvariantIndex = 1;
        Quest("Host", Game.Runner);
        // Frames run once after the off-map quest starts and again after the client joins, so the
        // client's copy is read both before and after any per-frame work.
        Host.Frames(1.2f);
        var copy = Game.JoinAsClient();
        Quest("Client before its frames", copy);
        Host.Frames(1.2f);
        Quest("Client after its frames", copy);
        // LeaveClient turns the server flag back on, so the run is destroyed as the host.
        Game.LeaveClient();
        Game.EndRun();

        Console.WriteLine("\n== A new run; the plug-in is unloaded during its trial");
        Game.StartRun();
        // The second run's stage gets a fresh netId for its runner, since Game's counter is never
        // reset between runs.
        Game.LoadStage("stage1");
        Game.Trial.NetworkvariantIndex = 0;
        // The plug-in component is destroyed mid-trial. The lines after show what the name token
        // and the director's pool read without it.
        UnityEngine.Object.Destroy(Host.Plugin);
        Console.WriteLine("Mod name token now reads: " + Language.GetString(ModSettingsManager.NameToken(Plugin.Guid)));
        Console.WriteLine("Pool as the director sees it: " + Pool(Game.Director.finalMonsterCardsSelection));
    }
}
