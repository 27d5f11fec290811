// Stand-in for RiskOfOptions, the mod that draws the in-game options menu: a registry of what each
// mod registered, from which the menu (here the example) shows a mod's options. Not the mod itself.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public sealed class Mod
        {
            public string descriptionToken;
            public Sprite icon;
            public readonly List<(CheckBoxOption option, string nameToken, string descriptionToken)> options = new();
        }

        public static readonly Dictionary<string, Mod> mods = new();

        /// <summary>
        /// The menu asks for a mod's name under this token, upper-cased in the current culture.
        /// </summary>
        public static string NameToken(string modGuid) => ("RISK_OF_OPTIONS." + modGuid + ".MOD_LIST_BUTTON.NAME").ToUpper();

        private static Mod For(string modGuid) => mods.TryGetValue(modGuid, out var mod) ? mod : mods[modGuid] = new Mod();

        public static void AddOption(CheckBoxOption option, string modGuid, string modName, string nameToken, string descriptionToken) =>
            For(modGuid).options.Add((option, nameToken, descriptionToken));
        public static void SetCategoryNameToken(string modGuid, CheckBoxOption option, string token) => option.categoryToken = token;
        public static void SetModDescriptionToken(string token, string modGuid, string modName) => For(modGuid).descriptionToken = token;
        public static void SetModIcon(Sprite sprite, string modGuid, string modName) => For(modGuid).icon = sprite;
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public sealed class CheckBoxConfig
    {
        public string name, category;
    }
}

namespace RiskOfOptions.Options
{
    public sealed class CheckBoxOption
    {
        public readonly ConfigEntry<bool> entry;
        public readonly CheckBoxConfig config;
        public string categoryToken;
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) { entry = configEntry; this.config = config; }
    }
}
