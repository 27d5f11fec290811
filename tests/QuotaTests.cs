/*
 * Checks the raise of the trial kill quota. On the host, a quota of 20 becomes 30, and a client
 * joining later takes the host's quota. The raise rounds up, is held at 1000000 and is applied
 * once per quest. With BalanceQuota off, the game's 20 stays, and a client ignores a reply out of
 * range and does not query itself.
 */
using RoR2.Quests;
using RoR2.Quests.TrialQuests;
using TrialSpawnGuard;
using UnityEngine.Networking;
using Xunit;

public class QuotaTests
{
    /// <summary>
    /// The host runs its frames, then a client joins and runs its own; gives the client's quota.
    /// </summary>
    private static int ClientQuota(bool alsoServer = false)
    {
        // The host runs 1.2 seconds of frames before and after the client joins, with the server
        // flag set to alsoServer during the second run; the client's quest copy then reports its
        // quota.
        Host.Frames(1.2f);
        var copy = Game.JoinAsClient();
        NetworkServer.active = alsoServer;
        Host.Frames(1.2f);
        Game.LeaveClient();
        return Game.Quota(copy.quest);
    }

    [Fact]
    public void TrialQuotasRiseByHalfOnTheHost()
    {
        Loaded.Stage().Diagnostics.Value = true;
        // Setting the variant starts the trial, and with diagnostics on the log shows the raised
        // quota.
        Assert.Contains("QUOTA 30", Loaded.Log(() => Game.Trial.NetworkvariantIndex = 0));
        Assert.Equal(30, Game.Quota(Game.Runner.quest));
    }

    [Fact]
    public void ClientsTakeTheHostsQuota()
    {
        Loaded.Stage();
        Game.Trial.NetworkvariantIndex = 1;
        Assert.Equal(30, ClientQuota());
    }

    [Fact]
    public void TheRaiseRoundsUpIsCappedAndComesOncePerQuest()
    {
        Loaded.Stage();
        Game.Trial.NetworkvariantIndex = 0;
        // Worked numbers: 7 times 1.5 is 10.5, rounded up to 11, and applying odd twice still
        // gives 11; 900000 would rise to 1350000 but is held at 1000000; a quota of 0 and a plain
        // BaseQuest are left as they are.
        var odd = new TrialQuestSurvivorMonstersOffMap { killQuota = 7 };
        var large = new TrialQuestSurvivorMonstersIntoRifts { killsRequired = 900000 };
        var none = new TrialQuestSurvivorMonstersOffMap { killQuota = 0 };
        foreach (var quest in new BaseQuest[] { odd, odd, large, none, new BaseQuest() }) QuotaSync.Apply(quest);
        Assert.Equal(11, odd.killQuota);
        Assert.Equal(1000000, large.killsRequired);
        Assert.Equal(0, none.killQuota);
    }

    [Fact]
    public void BalanceQuotaOffKeepsTheGamesQuota()
    {
        Loaded.Stage().BalanceQuota.Value = false;
        Game.Trial.NetworkvariantIndex = 1;
        Assert.Equal(20, Game.Quota(Game.Runner.quest));
    }

    [Fact]
    public void ClientsIgnoreRepliesOutOfRangeAndTheHostNeverAsksItself()
    {
        Loaded.Stage().BalanceQuota.Value = false;
        Game.Trial.NetworkvariantIndex = 1;
        ((TrialQuestSurvivorMonstersOffMap)Game.Runner.quest).killQuota = 1000001;
        Assert.Equal(20, ClientQuota());
        Loaded.Stage();
        Game.Trial.NetworkvariantIndex = 1;
        // With the server flag still on while the client's frames run, the client does not ask
        // itself and keeps 20.
        Assert.Equal(20, ClientQuota(alsoServer: true));
    }
}
