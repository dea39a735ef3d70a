using System;
using System.Collections.Generic;
using GTA.Math;
using Xunit;

namespace TorlaTro.Tests
{
    // Stand-in for a mod's ini: values under "section/key", read with a fallback from an outside path.
    internal sealed class RulesIni
    {
        public string file = "suit.ini";
        public readonly Dictionary<string, string> values = new Dictionary<string, string>();
        public bool dropWrites;
        /// <summary>
        /// Keys are "section/key". The path argument is taken only to fit the read signature the
        /// schema names, and it is ignored here.
        /// </summary>
        public string Get(string section, string key, string fallback, string path) { string v; return values.TryGetValue(section + "/" + key, out v) ? v : fallback; }
        /// <summary>
        /// With dropWrites set, writes vanish, so reading the value back after a restore still
        /// differs.
        /// </summary>
        public void Put(string section, string key, string value, string path) { if (!dropWrites) values[section + "/" + key] = value; }
    }

    // Stand-in for a mod's option entry: names its section and key and hands out its ini.
    internal sealed class RulesEntry
    {
        public readonly RulesIni ini = new RulesIni();
        public string section = "Suit", key = "Speed";
        /// <summary>
        /// reload is ignored. providerBool in the schema is why Settings takes a bool.
        /// </summary>
        public RulesIni Settings(bool reload) { return ini; }
    }

    internal enum RulesMode { First, Second }

    // Stand-in for a mod's ini whose read and write name the file: values under "path/section/key".
    internal sealed class PathIni
    {
        public string file = "hud.ini";
        public bool hud = true;
        public readonly Dictionary<string, string> values = new Dictionary<string, string> { { "hud.ini/general/bDrawHUD", "true" } };
        /// <summary>
        /// The path is part of the key, so a write aimed at a different file than the read can't
        /// pass.
        /// </summary>
        public string Read(string section, string key, string fallback, string path) { string v; return values.TryGetValue(path + "/" + section + "/" + key, out v) ? v : fallback; }
        public void Write(string section, string key, bool value, string path) { values[path + "/" + section + "/" + key] = value ? "true" : "false"; }
    }

    public class ConfigPersistenceRulesTests
    {
        /// <summary>
        /// The schema names members only by string. Renaming a member of RulesEntry or RulesIni
        /// breaks the lookup, which surfaces as OPTION_PERSISTENCE_SCHEMA_CHANGED.
        /// </summary>
        private static readonly NibConfigPersistence.Schema Schema = new NibConfigPersistence.Schema {
            entryType = typeof(RulesEntry).FullName, provider = "Settings", providerBool = true,
            iniType = typeof(RulesIni).FullName, pathField = "file", read = "Get", write = "Put",
            externalPath = true, argument0 = "section", argument1 = "key"
        };

        private static RulesEntry Entry(string stored)
        {
            var entry = new RulesEntry();
            // With stored null the key stays absent, so Capture has nothing to read.
            if (stored != null) entry.ini.values["Suit/Speed"] = stored;
            return entry;
        }

        /// <summary>
        /// A refusal is an InvalidOperationException whose message is the error code.
        /// </summary>
        private static string Code(Action action) { return Assert.Throws<InvalidOperationException>(action).Message; }

        [Fact]
        public void CaptureKeepsTheStoredValue()
        {
            var state = NibConfigPersistence.Capture(Entry("3"), Schema);
            Assert.Equal("3", state.Before);
            // The stored text "3" matches the typed value 3.
            Assert.True(NibConfigPersistence.Matches(state, 3));
        }

        [Fact]
        public void CaptureRefusesAValueNotStored()
        {
            Assert.Equal("OPTION_STATE_UNKNOWN", Code(() => NibConfigPersistence.Capture(Entry(null), Schema)));
        }

        [Fact]
        public void CaptureRefusesAnotherEntryType()
        {
            Assert.Equal("OPTION_PERSISTENCE_SCHEMA_CHANGED", Code(() => NibConfigPersistence.Capture(new RulesIni(), Schema)));
        }

        public static IEnumerable<object[]> RawMatches()
        {
            // Booleans are trimmed and case-insensitive, and "0" is false. Floats use a '.' point.
            // A Vector3 is three ';'-separated floats that must all match. Enum names are
            // case-sensitive.
            yield return new object[] { " TRUE ", true, true };
            yield return new object[] { "0", false, true };
            yield return new object[] { "42", 42, true };
            yield return new object[] { "x", 42, false };
            yield return new object[] { "1.5", 1.5f, true };
            yield return new object[] { "1;2.5;-3", new Vector3(1, 2.5f, -3), true };
            yield return new object[] { "1;2.5", new Vector3(1, 2.5f, -3), false };
            yield return new object[] { "1;2;-3", new Vector3(1, 2.5f, -3), false };
            yield return new object[] { "Second", RulesMode.Second, true };
            yield return new object[] { "second", RulesMode.Second, false };
        }

        [Theory]
        [MemberData(nameof(RawMatches))]
        public void RawMatchesTheValueOfItsType(string raw, object value, bool expected)
        {
            Assert.Equal(expected, NibConfigPersistence.MatchesRaw(raw, value));
        }

        [Fact]
        public void RestoreWritesBackTheCapturedValue()
        {
            var entry = Entry("3");
            var state = NibConfigPersistence.Capture(entry, Schema);
            entry.ini.values["Suit/Speed"] = "9";
            // Restore writes the captured "3" back over the later "9".
            NibConfigPersistence.Restore(state);
            Assert.Equal("3", entry.ini.values["Suit/Speed"]);
        }

        [Fact]
        public void RestoreRefusesAnIniThatMoved()
        {
            var entry = Entry("3");
            var state = NibConfigPersistence.Capture(entry, Schema);
            // If the ini's file changed after Capture, Restore refuses instead of writing to the
            // new file.
            entry.ini.file = "other.ini";
            Assert.Equal("OPTION_PERSISTENCE_SCHEMA_CHANGED", Code(() => NibConfigPersistence.Restore(state)));
        }

        [Fact]
        public void RollbackFailsWhenTheValueCannotBeWrittenBack()
        {
            var entry = Entry("3");
            var state = NibConfigPersistence.Capture(entry, Schema);
            entry.ini.values["Suit/Speed"] = "9";
            entry.ini.dropWrites = true;
            bool stepRan = false;
            // The step still runs. The restore write is dropped, so the value read back is still
            // "9" and the result is OPTION_ROLLBACK_FAILED.
            Assert.Equal("OPTION_ROLLBACK_FAILED", Code(() => NibConfigPersistence.Rollback(state, () => stepRan = true)));
            Assert.True(stepRan);
        }

        [Fact]
        public void RollbackRestoresButFailsWhenAStepFails()
        {
            var entry = Entry("3");
            var state = NibConfigPersistence.Capture(entry, Schema);
            entry.ini.values["Suit/Speed"] = "9";
            // The step throws, yet the value is still restored to "3". The outcome is reported as
            // OPTION_ROLLBACK_FAILED all the same.
            Assert.Equal("OPTION_ROLLBACK_FAILED", Code(() => NibConfigPersistence.Rollback(state, () => { throw new InvalidOperationException("step"); })));
            Assert.Equal("3", entry.ini.values["Suit/Speed"]);
        }

        [Fact]
        public void IniToggleWritesToTheFileItReadsBack()
        {
            var ini = new PathIni();
            // Path equals ini.file, so the write must land under the "hud.ini/..." key that Read
            // looks up.
            var toggle = new NibIniControls.Resolved { Id = "ini:hud", Key = "bDrawHUD", Section = "general", Path = ini.file, Ini = ini,
                Field = typeof(PathIni).GetField("hud"), PathField = typeof(PathIni).GetField("file"),
                Read = typeof(PathIni).GetMethod("Read"), Write = typeof(PathIni).GetMethod("Write") };
            // A single Apply must change both the field and the file.
            NibIniControls.Apply(ini, toggle, false);
            Assert.False(ini.hud);
            Assert.Equal("false", ini.values["hud.ini/general/bDrawHUD"]);
        }
    }
}
