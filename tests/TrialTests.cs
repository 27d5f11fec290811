/*
 * Checks when the trial restriction starts and ends. A trial controller's variant, a variant
 * event, or a quest being scheduled or entered starts it on the server during a run. A new stage
 * or the end of the run ends it. A disabled mod or trial kind, a client, or no run leaves it off.
 * A second report of a running trial keeps the settings read when it began.
 */
using RoR2;
using RoR2.Quests.TrialQuests;
using TrialSpawnGuard;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

public class TrialTests
{
    [Fact]
    public void TrialsStartFromTheControllerAndEndWithTheirStageOrRun()
    {
        Loaded.Stage();
        var log = Loaded.Log(() =>
        {
            // Variant 0 is found by id as the rifts trial and variant 1 by its token as the
            // off-map trial, as the log below shows.
            Game.Trial.NetworkvariantIndex = 0;
            Assert.True(Plugin.Active);
            Game.LoadStage("next");
            Assert.False(Plugin.Active);
            Game.Trial.NetworkvariantIndex = 1;
            Assert.Equal(nameof(TrialQuestSurvivorMonstersOffMap), Plugin.Instance.TaskKind);
            Game.EndRun();
            Assert.False(Plugin.Active);
        });
        Assert.Equal("""
            [Info   :Trial Spawn Guard] Trial restriction active: TrialQuestSurvivorMonstersIntoRifts scene=test source=variant id
            [Info   :Trial Spawn Guard] Trial restriction ended: scene changed
            [Info   :Trial Spawn Guard] Trial restriction active: TrialQuestSurvivorMonstersOffMap scene=next source=variant token
            [Info   :Trial Spawn Guard] Trial restriction ended: run ended

            """, log.Replace("\r", ""));
    }

    [Fact]
    public void QuestStartersAndQuestsAloneStartATrial()
    {
        Loaded.Stage();
        // Loaded.Stage runs before each source, so each one starts a fresh trial.
        Assert.Contains("source=variant event", Loaded.Log(() => Game.Variant(null, null, typeof(TrialQuestSurvivorMonstersOffMap)).OnVariantChosen()));
        Loaded.Stage();
        Assert.Contains("source=quest scheduled", Loaded.Log(() => Game.Runner.SetNewQuest(new TrialQuestSurvivorMonstersIntoRifts())));
        Loaded.Stage();
        Assert.Contains("source=quest entered", Loaded.Log(() => new TrialQuestSurvivorMonstersIntoRifts().OnEnter()));
    }

    [Fact]
    public void AKindSwitchedOffOrTheModDisabledLeavesTheRulesInactive()
    {
        // With Rifts off, variant 0 starts nothing; with the mod disabled, variant 1 starts
        // nothing either.
        Loaded.Stage().Rifts.Value = false;
        Game.Trial.NetworkvariantIndex = 0;
        Assert.Null(Plugin.Instance.TaskKind);
        Loaded.Stage().Enabled.Value = false;
        Game.Trial.NetworkvariantIndex = 1;
        Assert.False(Plugin.Active);
    }

    [Fact]
    public void LaterReportsOfTheSameTrialKeepItsSettings()
    {
        var plugin = Loaded.Stage();
        Game.Trial.NetworkvariantIndex = 0;
        // Elites are allowed only after the trial began, so the second report keeps the rifts
        // trial and elites stay suppressed.
        plugin.AllowElites.Value = true;
        Game.Trial.NetworkvariantIndex = 1;
        Assert.Equal(nameof(TrialQuestSurvivorMonstersIntoRifts), plugin.TaskKind);
        Assert.True(Plugin.SuppressElites);
    }

    [Fact]
    public void NothingStartsOffTheServerOrOutsideARun()
    {
        Loaded.Stage();
        // With the server flag off, setting the variant starts no trial.
        NetworkServer.active = false;
        Game.Trial.NetworkvariantIndex = 0;
        NetworkServer.active = true;
        Assert.Null(Plugin.Instance.TaskKind);
        // After the run ends, even a direct Activate call starts nothing.
        Game.EndRun();
        Plugin.Activate(typeof(TrialQuestSurvivorMonstersIntoRifts), SceneManager.GetActiveScene(), "test");
        Assert.Null(Plugin.Instance.TaskKind);
    }
}
