/*
 * Loads the bundled JSON translations, each carrying exactly 13 strings, and maps the mod's tokens
 * to indexes into those arrays. Harmony postfixes on the game's Language lookups then replace the
 * result for those tokens only. Initialize must run before any lookup, because it fills both
 * dictionaries. It also builds the mod icon texture and sprite, and Dispose destroys them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using RiskOfOptions;
using UnityEngine;
using RoR2;
namespace TrialSpawnGuard
{
    internal static class Localization
    {
        /// <summary>
        /// Keyed by language code without regard to case; each value holds the 13 strings in
        /// token-index order.
        /// </summary>
        private static readonly Dictionary<string,string[]> Languages=new Dictionary<string,string[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a token to its index in a language's array. Both mod-name keys map to index 0, so
        /// the mod name shares the first string.
        /// </summary>
        private static readonly Dictionary<string,int> Tokens=new Dictionary<string,int>(StringComparer.Ordinal);
        private static Texture2D iconTexture;
        private static Sprite iconSprite;
        internal const string ModNameToken="RISK_OF_OPTIONS.LOCAL.TRIALSPAWNGUARD.MOD_LIST_BUTTON.NAME";
        [Serializable] private sealed class Translation{ public string language; public string[] strings; }
        /// <summary>
        /// For example, Token(4) gives "TRIAL_SPAWN_GUARD_4", which resolves to strings[4] of the
        /// chosen language.
        /// </summary>
        internal static string Token(int index){ return "TRIAL_SPAWN_GUARD_"+index; }
        internal static void Initialize()
        {
            var assembly=typeof(Localization).Assembly;
            foreach(var name in assembly.GetManifestResourceNames())
            {
                // Only .json resources are read as translations, so the embedded icon.png is
                // skipped here.
                if(!name.EndsWith(".json",StringComparison.Ordinal)) continue;
                using(var stream=assembly.GetManifestResourceStream(name))
                using(var reader=new StreamReader(stream))
                {
                    var item=JsonUtility.FromJson<Translation>(reader.ReadToEnd());
                    // A translation must have exactly 13 non-blank strings. Anything else throws,
                    // and the exception leaves Initialize with nothing else set up.
                    if(item==null||item.strings==null||item.strings.Length!=13||Array.Exists(item.strings,string.IsNullOrWhiteSpace)) throw new InvalidDataException("Incomplete translation: "+name);
                    // Add throws on a second resource with the same language code, compared
                    // without regard to case.
                    Languages.Add(item.language,item.strings);
                }
            }
            // English is required because TryGet falls back to it for any language it does not
            // know.
            if(!Languages.ContainsKey("en")) throw new InvalidDataException("English translation missing.");
            // Registers TRIAL_SPAWN_GUARD_0 through TRIAL_SPAWN_GUARD_12, each mapped to its own
            // index.
            for(int i=0;i<13;i++) Tokens.Add(Token(i),i);
            Tokens.Add(ModNameToken,0);
            // Upper-casing the guid under the Turkish culture turns its i into a dotted capital,
            // which gives a different key. Registering that form too lets the name resolve when
            // the key was built under that culture.
            Tokens.Add(("RISK_OF_OPTIONS."+Plugin.Guid+".MOD_LIST_BUTTON.NAME").ToUpper(CultureInfo.GetCultureInfo("tr")),0);
            ModSettingsManager.SetModDescriptionToken(Token(2),Plugin.Guid,"Trial Spawn Guard");
            using(var icon=assembly.GetManifestResourceStream("TrialSpawnGuard.icon.png"))
            using(var memory=new MemoryStream())
            {
                icon.CopyTo(memory);
                // The 2x2 size is only a starting size; LoadImage replaces it with the PNG's own
                // dimensions.
                iconTexture=new Texture2D(2,2,TextureFormat.RGBA32,false);
                if(!iconTexture.LoadImage(memory.ToArray())) throw new InvalidDataException("Invalid mod icon.");
                // The sprite covers the whole texture, with its pivot at the centre.
                iconSprite=Sprite.Create(iconTexture,new Rect(0,0,iconTexture.width,iconTexture.height),new Vector2(.5f,.5f));
                ModSettingsManager.SetModIcon(iconSprite,Plugin.Guid,"Trial Spawn Guard");
            }
        }
        internal static bool TryGet(string token,string language,out string value)
        {
            // Null or foreign tokens return false, so the postfixes leave the game's own result
            // untouched.
            value=null; if(token==null||!Tokens.TryGetValue(token,out int index)) return false;
            // A null or unknown language falls back to English; for example, "de" with no de
            // translation returns strings[index] from "en".
            if(!Languages.TryGetValue(language??"en",out var values)) values=Languages["en"];
            value=values[index]; return true;
        }
        /// <summary>
        /// Unity's bool conversion skips objects that were never created or are already destroyed.
        /// </summary>
        internal static void Dispose(){ if(iconSprite) UnityEngine.Object.Destroy(iconSprite); if(iconTexture) UnityEngine.Object.Destroy(iconTexture); }
        /// <summary>
        /// Uses the currently selected language, and overrides the result only for tokens in
        /// Tokens.
        /// </summary>
        [HarmonyPatch(typeof(Language),nameof(Language.GetString),new Type[]{typeof(string)})]
        private static class LanguagePatch{ private static void Postfix([HarmonyArgument(0)]string token,ref string __result){ if(TryGet(token,Language.currentLanguageName,out var value))__result=value; } }
        /// <summary>
        /// Uses the language passed in by the caller instead of the current one.
        /// </summary>
        [HarmonyPatch(typeof(Language),nameof(Language.GetString),new Type[]{typeof(string),typeof(string)})]
        private static class ExplicitLanguagePatch{ private static void Postfix([HarmonyArgument(0)]string token,[HarmonyArgument(1)]string language,ref string __result){ if(TryGet(token,language,out var value))__result=value; } }
        /// <summary>
        /// Reports the mod's tokens as registered even though the game's own tables have no entry
        /// for them.
        /// </summary>
        [HarmonyPatch(typeof(Language),nameof(Language.TokenIsRegistered),new Type[]{typeof(string)})]
        private static class TokenValidationPatch{ private static void Postfix([HarmonyArgument(0)]string token,ref bool __result){ if(token!=null&&Tokens.ContainsKey(token))__result=true; } }
    }
}
