/*
 * Tests TouchbackSettingsStore, which keeps the Audio and TouchBack flags in Properties.Settings
 * and reads them back through a reader of the per-user config file. A static constructor points
 * HOME at a new temporary folder and records the config path. Each test deletes that file and
 * resets the store's read state, so every test starts with no saved file. The tests cover a save
 * that loads back, missing values that fall back to off and are written into the file, damaged
 * files that fail the load with both flags off, and a file changed between read and save that
 * makes the save throw.
 */
using System;
using System.Configuration;
using System.IO;
using Xunit;

namespace PMPlayerWPF.Tests
{
    /// <summary>
    /// The Audio and TouchBack settings, through Properties.Settings and the reader of its
    /// user.config, under a temporary HOME.
    /// </summary>
    public class SettingsStoreTests : IDisposable
    {
        static readonly string ConfigPath;

        static SettingsStoreTests()
        {
            // A GUID in the folder name keeps each run's HOME apart from every other.
            string home = Path.Combine(Path.GetTempPath(), "settings-home-" + Guid.NewGuid().ToString("N"));
            // The user folders must exist, or the settings have no per-user path.
            Directory.CreateDirectory(Path.Combine(home, ".config"));
            Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
            // HOME is set and the XDG variables cleared before the path lookup below, so the
            // per-user config lands under the temporary folder.
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            // The roaming-and-local user level gives the user.config path that the settings write
            // to and the tests inspect.
            ConfigPath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
        }

        public SettingsStoreTests()
        {
            // Deleting the file and resetting read state keeps any test from seeing a value saved
            // or cached by another.
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            TouchbackSettingsStore.ResetReadState();
        }

        public void Dispose()
        {
            // Drops any reader factory a test installed, so later tests use the default reader.
            TouchbackSettingsStore.ReaderFactory = null;
        }

        [Fact]
        public void ASaveLoadsBack()
        {
            TouchbackSettingsStore.Save(true, true);
            // Resetting forces the load to read the file again instead of reusing what Save left.
            TouchbackSettingsStore.ResetReadState();

            PreferencesLoadResult loaded = TouchbackSettingsStore.LoadPreferences();
            Assert.True(loaded.Success);
            Assert.True(loaded.Touchback);
            Assert.True(loaded.Audio);
            Assert.True(TouchbackSettingsStore.ReadTouchback());
            Assert.True(TouchbackSettingsStore.ReadAudio());

            // After a second save, ReadTouchback reflects the new value without a reset.
            TouchbackSettingsStore.Save(false, true);
            Assert.False(TouchbackSettingsStore.ReadTouchback());
        }

        [Fact]
        public void MissingValuesFallBackAndAreWrittenBack()
        {
            // With no file, the load still succeeds with both flags false, and the file is then
            // expected to hold the TouchbackEnabled and migration entries.
            PreferencesLoadResult loaded = TouchbackSettingsStore.LoadPreferences();
            Assert.True(loaded.Success);
            Assert.False(loaded.Touchback);
            Assert.False(loaded.Audio);

            string text = File.ReadAllText(ConfigPath);
            Assert.Contains("<setting name=\"TouchbackEnabled\" serializeAs=\"String\">", text);
            Assert.Contains("<setting name=\"TouchbackPreferenceMigrated\" serializeAs=\"String\">", text);
        }

        static void Damage(Func<string, string> change)
        {
            TouchbackSettingsStore.Save(true, true);
            File.WriteAllText(ConfigPath, change(File.ReadAllText(ConfigPath)));
            TouchbackSettingsStore.ResetReadState();
        }

        [Fact]
        public void AnInvalidValueFailsTheLoadWithTouchbackOff()
        {
            // "yes" is not a valid boolean: the load fails, both reads are off, and the file is
            // left as it was.
            Damage(text => text.Replace("<value>True</value>", "<value>yes</value>"));
            PreferencesLoadResult loaded = TouchbackSettingsStore.LoadPreferences();
            Assert.False(loaded.Success);
            Assert.False(TouchbackSettingsStore.ReadTouchback());
            Assert.False(TouchbackSettingsStore.ReadAudio());
            Assert.Contains("<value>yes</value>", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void ADuplicatedEntryFailsTheLoad()
        {
            Damage(text =>
            {
                // Copies the whole TouchbackEnabled element, from its opening tag through its
                // closing tag, and inserts the copy right after it, so the entry appears twice.
                int start = text.IndexOf("<setting name=\"TouchbackEnabled\"", StringComparison.Ordinal);
                int end = text.IndexOf("</setting>", start, StringComparison.Ordinal) + "</setting>".Length;
                return text.Insert(end, text.Substring(start, end - start));
            });
            Assert.False(TouchbackSettingsStore.LoadPreferences().Success);
            Assert.False(TouchbackSettingsStore.ReadTouchback());
        }

        [Fact]
        public void AFileChangedSinceItWasReadRefusesTheSave()
        {
            TouchbackSettingsStore.Save(false, false);
            // The installed reader appends to the file after it is created, so the file no longer
            // matches what was read when the save checks it.
            TouchbackSettingsStore.ReaderFactory = settings =>
            {
                var reader = new LocalSettingsPreferenceReader(settings);
                File.AppendAllText(ConfigPath, "\n<!-- changed elsewhere -->");
                return reader;
            };
            Assert.Throws<ConfigurationErrorsException>(() => TouchbackSettingsStore.Save(true, true));
            // The refused save must leave the in-memory setting at the false saved before.
            Assert.False(Properties.Settings.Default.TouchbackEnabled);
            TouchbackSettingsStore.ReaderFactory = null;
            // With the default reader back, the stored flag still reads false.
            Assert.False(TouchbackSettingsStore.ReadTouchback());
        }
    }
}
