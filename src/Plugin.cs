/*
 * Computes the despawn timer's remaining time and fill fraction, and maps enemy object or type
 * names to display names the player can configure. DisplayNames.Bind must run before lookups or
 * migration, because it fills the Settings table that Name and MigrateSettings read; until then
 * every lookup falls back to its built-in default. GetDisplayName normalizes a raw name and folds
 * aliases onto one setting key. TryGetBehaviourName accepts type names starting with "Enemy" only
 * when the rest is a known alias, then reuses GetDisplayName. MigrateSettings copies values from
 * older config sections once, guarded by a hidden flag.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace RepoEnemyWatch
{
    internal static class DespawnProgress
    {
        // Returns the despawn timer's remaining time. The configured pause runs first;
        // after it, elapsed time counts against the active timer unless close is set.
        // Negative elapsed and pause values are treated as 0.
        internal static float Remaining(float active, float pause, bool close, float elapsed)
        {
            // A zero or negative active time reports 0 even while the pause would still be
            // running.
            if (active <= 0f) return 0f;
            elapsed = Math.Max(0f, elapsed);
            pause = Math.Max(0f, pause);
            float pauseRemaining = Math.Max(0f, pause - elapsed);
            // Example: active 10, pause 3, elapsed 5. Without close, 2 seconds count against the
            // timer and the result is 8. With close, nothing counts and the result stays 10, so
            // the timer freezes once the pause ends.
            float normalAfterPause = close ? 0f : Math.Max(0f, elapsed - pause);
            // Unspent pause is added on top of the active time. With active 10, pause 3 and
            // elapsed 1, pauseRemaining is 2 and the result is 12.
            return Math.Max(0f, active - normalAfterPause) + pauseRemaining;
        }

        /// <summary>
        /// True only when close is set and the pause has run out, which is exactly the state in
        /// which Remaining stops falling. For example, pause 3 and elapsed 3 gives 0 &lt;= 0, so
        /// the result is true.
        /// </summary>
        internal static bool Paused(float pause, bool close, float elapsed)
        { return close && Math.Max(0f, pause - Math.Max(0f, elapsed)) <= 0f; }

        internal static float Fraction(float active, float pause, bool close, float elapsed, float budget)
        {
            // Remaining divided by budget, clamped to 0..1. A zero or negative budget returns 0
            // instead of dividing. For example, remaining 12 with budget 10 gives 1.2, which
            // clamps to 1.
            return !(budget <= 0f) ? Math.Max(0f, Math.Min(1f, Remaining(active, pause, close, elapsed) / budget)) : 0f;
        }
    }

    // Overrides the enemy names shown by the watch.
    public static class DisplayNames
    {
        // Setting key (enemy code name without namespace and (Clone), lowercase): custom
        // display name.
        private static readonly Dictionary<string, ConfigEntry<string>> Settings =
            new Dictionary<string, ConfigEntry<string>>();
        // Normalized codenames accepted after an "Enemy" type-name prefix.
        private static readonly HashSet<string> BehaviourAliases = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "animal", "apexpredator", "duck",
            "banger", "bangers", "bang",
            "bella", "tricycle",
            "birthdayboy",
            "bowtie",
            "chef", "tumbler",
            "cleanupcrew", "bombthrower",
            "clown", "beamer",
            "elsa",
            "gambit", "spinny",
            "gnome",
            "headgrab", "headgrabber",
            "headman", "head",
            "hearthugger",
            "hidden",
            "huntsman", "hunter",
            "loom", "shadow",
            "mentalist", "floater",
            "oogly", "oogley",
            "peeper", "ceilingeye",
            "reaper", "runner",
            "robe",
            "rugrat", "valuablethrower",
            "shadowchild", "thinman",
            "spewer", "slowmouth",
            "tick",
            "trudge", "slowwalker",
            "upscream",
            "pony", "snatcher",
            "whispral",
        };

        /// <summary>
        /// Each key bound here must match the key that GetDisplayName passes to Name. An unbound
        /// key makes that lookup silently use its hard-coded default.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            BindName(config, "animal", "Ползун");
            BindName(config, "apexpredator", "Утка");
            BindName(config, "banger", "Криперы");
            BindName(config, "bella", "Велик");
            BindName(config, "birthdayboy", "Туберкулезник");
            BindName(config, "bowtie", "Воздухан");
            BindName(config, "chef", "Жаба клава");
            BindName(config, "cleanupcrew", "Многолиций");
            BindName(config, "clown", "Клоун");
            BindName(config, "elsa", "Псина");
            BindName(config, "gambit", "Казик");
            BindName(config, "gnome", "Террористы");
            BindName(config, "headgrab", "Маскеровищик");
            BindName(config, "headman", "Голова");
            BindName(config, "hearthugger", "Сердцеедка");
            BindName(config, "hidden", "Неведимка");
            BindName(config, "huntsman", "Дед");
            BindName(config, "loom", "Милфа");
            BindName(config, "mentalist", "Патрик Джейн");
            BindName(config, "oogly", "Муха");
            BindName(config, "peeper", "Глаз");
            BindName(config, "reaper", "Руки ножницы");
            BindName(config, "robe", "Монашка");
            BindName(config, "rugrat", "Пупс");
            BindName(config, "shadowchild", "Ребенок");
            BindName(config, "spewer", "Блевота");
            BindName(config, "tick", "Клещ");
            BindName(config, "trudge", "Танк");
            BindName(config, "upscream", "Крикун");
            BindName(config, "pony", "Хоббихорсинг");
            BindName(config, "whispral", "Глюк");
        }

        private static void BindName(ConfigFile config, string key, string defaultName)
        {
            // Uses indexer assignment, so binding the same key again replaces the stored entry
            // instead of throwing on a duplicate.
            Settings[key] = config.Bind("Enemy Names", key, defaultName,
                "Your nickname for " + key + ". Leave blank to use " + defaultName +
                ". Changes only apply on your screen.");
        }

        // Converts settings from the original menu while preserving edits already made
        // in the English section. Runs once.
        internal static void MigrateSettings(ConfigFile config, ConfigEntry<string> aliveStatus)
        {
            // Auto-save is off during the many Bind, Remove and Value changes below so each one
            // doesn't write the file. The finally block restores it even if migration throws.
            bool oldSave = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                var migrated = config.Bind("Internal", "MigratedEnglishSettings", false,
                    new ConfigDescription("Whether settings from the original menu have been migrated.",
                        null, "HideFromREPOConfig"));
                // Once the flag is true, later calls return here, so values still present in the
                // old sections can't overwrite newer edits.
                if (migrated.Value) return;
                foreach (var pair in Settings)
                {
                    // Three keys pass an old default that differs from the current one, so
                    // MigrateText can recognize an unchanged old value and skip it. The other keys
                    // pass null.
                    string original = pair.Key == "cleanupcrew" ? "Пидор"
                        : pair.Key == "huntsman" ? "Гитлер"
                        : pair.Key == "rugrat" ? "Пиздюк" : null;
                    MigrateText(config, "Имена мобов", pair.Key, pair.Value, original);
                }
                MigrateText(config, "Статусы", "Живой моб", aliveStatus, null);
                // The flag is set only after every entry has been handled. An exception before
                // this point leaves it false, so migration runs again next time.
                migrated.Value = true;
                // Auto-save was off while the flag changed, so this save happens only if auto-save
                // had been enabled.
                if (oldSave) config.Save();
            }
            finally { config.SaveOnConfigSet = oldSave; }
        }

        private static void MigrateText(ConfigFile config, string oldSection, string oldKey,
            ConfigEntry<string> setting, string oldDefault)
        {
            // Binding with a null default reads whatever the file holds for the old key. The value
            // is read before the entry is removed on the next lines.
            var old = config.Bind(oldSection, oldKey, (string)null);
            string value = old.Value;
            config.Remove(old.Definition);
            // A value is copied only if the old key had one, it differs from the old default, and
            // the new setting still equals its own default. An edit already made in the new
            // section therefore wins, and the old value is dropped.
            if (value != null && !string.Equals(value, oldDefault, StringComparison.Ordinal)
                && string.Equals(setting.Value, (string)setting.DefaultValue, StringComparison.Ordinal))
                setting.Value = value;
        }

        private static string Name(string key, string defaultName)
        {
            ConfigEntry<string> entry;
            // Keys never bound and blank or whitespace custom values both fall back to the
            // default. Non-blank values are trimmed.
            if (!Settings.TryGetValue(key, out entry)) return defaultName;
            string custom = entry.Value;
            return string.IsNullOrWhiteSpace(custom) ? defaultName : custom.Trim();
        }

        public static string GetDisplayName(string original)
        {
            if (string.IsNullOrEmpty(original)) return "?";
            // Example: "Enemy - Apex_Predator(Clone)" becomes "enemy - apex_predator", then loses
            // its prefix to give "apex_predator", then becomes "apexpredator", which maps to the
            // apexpredator setting.
            string code = original.Replace("(Clone)", "").Trim().ToLowerInvariant();
            if (code.StartsWith("enemy - ")) code = code.Substring(8);
            if (code.StartsWith("enemy.")) code = code.Substring(6);
            // Spaces are removed only after the prefix checks, because the "enemy - " prefix
            // contains spaces.
            code = code.Replace("_", "").Replace(" ", "");
            switch (code)
            {
                case "animal": return Name("animal", "Ползун");
                case "apexpredator": case "duck": return Name("apexpredator", "Утка");
                case "banger": case "bangers": case "bang": return Name("banger", "Криперы");
                case "bella": case "tricycle": return Name("bella", "Велик");
                case "birthdayboy": return Name("birthdayboy", "Туберкулезник");
                case "bowtie": return Name("bowtie", "Воздухан");
                case "chef": case "tumbler": return Name("chef", "Жаба клава");
                case "cleanupcrew": case "bombthrower": return Name("cleanupcrew", "Многолиций");
                case "clown": case "beamer": return Name("clown", "Клоун");
                case "elsa": return Name("elsa", "Псина");
                case "gambit": case "spinny": return Name("gambit", "Казик");
                case "gnome": return Name("gnome", "Террористы");
                case "headgrab": case "headgrabber": return Name("headgrab", "Маскеровищик");
                case "headman": case "head": return Name("headman", "Голова");
                case "hearthugger": return Name("hearthugger", "Сердцеедка");
                case "hidden": return Name("hidden", "Неведимка");
                case "huntsman": case "hunter": return Name("huntsman", "Дед");
                case "loom": case "shadow": return Name("loom", "Милфа");
                case "mentalist": case "floater": return Name("mentalist", "Патрик Джейн");
                case "oogly": case "oogley": return Name("oogly", "Муха");
                case "peeper": case "ceilingeye": return Name("peeper", "Глаз");
                case "reaper": case "runner": return Name("reaper", "Руки ножницы");
                case "robe": return Name("robe", "Монашка");
                case "rugrat": case "valuablethrower": return Name("rugrat", "Пупс");
                case "shadowchild": case "thinman": return Name("shadowchild", "Ребенок");
                case "spewer": case "slowmouth": return Name("spewer", "Блевота");
                case "tick": return Name("tick", "Клещ");
                case "trudge": case "slowwalker": return Name("trudge", "Танк");
                case "upscream": return Name("upscream", "Крикун");
                case "pony": case "snatcher": return Name("pony", "Хоббихорсинг");
                case "whispral": return Name("whispral", "Глюк");
            }
            // Unrecognized names come back exactly as given, not normalized, so "(Clone)" and any
            // prefix remain.
            return original;
        }

        internal static bool TryGetBehaviourName(string typeName, out string display)
        {
            display = null;
            // The "Enemy" prefix is matched case-sensitively, and at least one character must
            // follow it.
            if (string.IsNullOrEmpty(typeName) || !typeName.StartsWith("Enemy", StringComparison.Ordinal)
                || typeName.Length <= 5) return false;
            // Example: "EnemyHeadGrabber" gives suffix "HeadGrabber". The alias set matches it
            // ignoring case, and GetDisplayName lowercases it to "headgrabber", which maps to the
            // headgrab setting.
            string suffix = typeName.Substring(5);
            string key = suffix.Replace("_", "").Replace(" ", "");
            // Suffixes missing from the alias set return false instead of reaching GetDisplayName,
            // which would hand back the raw suffix. The set has to list the same codenames as the
            // switch cases for this path to find them.
            if (!BehaviourAliases.Contains(key)) return false;
            display = GetDisplayName(suffix);
            return true;
        }
    }
}
