/*
 * Checks loading and unloading of the plug-in. Loading should register its Harmony patches and its
 * Risk of Options entries and icon. The mod menu and localized strings should follow the player's
 * language and fall back to English. In a separate dotnet process, unloading must end the trial
 * restriction and give back the game's name token and monster pool.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using RiskOfOptions;
using RoR2;
using TrialSpawnGuard;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadingAppliesEveryPatchAndRegistersTheOptions()
    {
        Loaded.Stage();
        var mod = ModSettingsManager.mods[Plugin.Guid];
        Assert.Same(Host.Plugin, Plugin.Instance);
        // One entry per patched method; adding or removing a patch changes this count.
        Assert.Equal(22, Harmony.GetAllPatchedMethods().Count());
        Assert.Equal(new[] { "Enabled", "增加任务需求数量", "允许生成精英怪物", "允许生成飞行怪物", "允许生成其他怪物" }, mod.options.Select(o => o.option.config.name));
        // 64 is the width read from the icon's PNG header.
        Assert.Equal(64, mod.icon.texture.width);
    }

    [Fact]
    public void MenuShowsTheModInThePlayersLanguage()
    {
        Loaded.Stage();
        // Menu reads the current language on each call, so switching it between the two calls
        // gives each language's text.
        Language.currentLanguageName = "zh-CN";
        var chinese = Program.Menu().ToList();
        Language.currentLanguageName = "en";
        var english = Program.Menu().ToList();
        Assert.StartsWith("试炼刷怪守卫: 在两种击杀数试炼中", chinese[0]);
        Assert.Equal("  试炼设置", chinese[1]);
        Assert.StartsWith("    允许生成精英怪物 = False: 开启后恢复原版精英生成", chinese[4]);
        Assert.StartsWith("Trial Spawn Guard: During the two kill-count trials", english[0]);
        Assert.StartsWith("    Allow elite monsters = False: When on", english[4]);
    }

    [Fact]
    public void LocalizationFallsBackToEnglishAndLeavesTheGamesTokens()
    {
        Loaded.Stage();
        // A language without its own table falls back to English, null included, and language
        // names match without regard to case.
        Assert.Equal("Enabled", Language.GetString("TRIAL_SPAWN_GUARD_3", "fr"));
        Assert.Equal("Enabled", Language.GetString("TRIAL_SPAWN_GUARD_3", null));
        Assert.Equal("启用", Language.GetString("TRIAL_SPAWN_GUARD_3", "ZH-cn"));
        Assert.True(Language.TokenIsRegistered("TRIAL_SPAWN_GUARD_12"));
        Assert.False(Language.TokenIsRegistered("TRIAL_SPAWN_GUARD_13"));
        // A game token the plug-in does not own comes back as its own key.
        Assert.Equal("QUEST_TRIAL_SURVIVORMONSTERSOFFMAP_NAME", Language.GetString("QUEST_TRIAL_SURVIVORMONSTERSOFFMAP_NAME"));
        Assert.Null(Language.GetString(null, "en"));
        var culture = CultureInfo.CurrentCulture;
        // Under tr-TR, upper-casing i gives a dotted capital, so this checks that the name token
        // still resolves when the current culture is Turkish.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("tr-TR");
        try { Assert.Equal("Trial Spawn Guard", Language.GetString(ModSettingsManager.NameToken(Plugin.Guid))); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    /// <summary>
    /// Unloading ends the process's plug-in, so it runs in a process of its own: the example.
    /// </summary>
    [Fact]
    public void UnloadingPutsTheGameBack()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The example program runs in a new temporary folder with its output captured, and the
        // test compares the last lines it prints.
        var example = Process.Start(new ProcessStartInfo("dotnet", typeof(Program).Assembly.Location) { WorkingDirectory = folder, RedirectStandardOutput = true });
        var output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        Directory.Delete(folder, true);
        Assert.EndsWith("""
            Trial restriction ended: plugin stopped
            Mod name token now reads: RISK_OF_OPTIONS.LOCAL.TRIALSPAWNGUARD.MOD_LIST_BUTTON.NAME
            Pool as the director sees it: cscBeetle, cscLemurian, cscImp, cscGolem, cscWisp, cscTitan

            """, output.Replace("\r", ""));
    }
}
