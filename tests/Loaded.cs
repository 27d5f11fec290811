using System;
using System.IO;
using RoR2;
using TrialSpawnGuard;
using UnityEngine.Networking;
using Xunit;

// The game loads the plug-in once per process and Localization's tables are static, so the tests
// share one loaded plug-in and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Loaded
{
    static Loaded()
    {
        Host.LoadPlugin();
        Game.LoadContent();
    }

    /// <summary>
    /// A new stage of a host's run, with the default settings; a test changes them before the trial.
    /// </summary>
    public static Plugin Stage()
    {
        var plugin = Host.Plugin;
        foreach (var entry in new[] { plugin.Enabled, plugin.Rifts, plugin.OffMap, plugin.BalanceQuota }) entry.Value = true;
        foreach (var entry in new[] { plugin.AllowElites, plugin.AllowFlying, plugin.AllowOther, plugin.Diagnostics }) entry.Value = false;
        SpawnPolicy.Initialize("BeetleBody,LemurianBody,ImpBody");
        Language.currentLanguageName = "en";
        NetworkServer.active = true;
        if (!Run.instance) Game.StartRun();
        Game.LoadStage("test");
        return plugin;
    }

    public static string Log(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); } finally { Console.SetOut(console); }
        return log.ToString();
    }
}
