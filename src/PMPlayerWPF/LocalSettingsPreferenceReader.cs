/*
 * Reads the stored AudioEnabled, TouchbackEnabled and TouchbackPreferenceMigrated booleans
 * straight from the per-user config file, keeping a byte snapshot of that file from construction.
 * The constructor checks the provider and property schema, parses the XML and fills a dictionary
 * with a Valid or Invalid result for each key it finds. Current answers from that dictionary,
 * Previous asks the provider for the prior-version value, and CurrentUnchanged compares the
 * snapshot with the file's present bytes. Structural ambiguity in the document throws, while
 * oddities within a single key's entry become Invalid for that key.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace PMPlayerWPF
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Ambiguous settings documents intentionally become Invalid provenance without upgrade/recovery/mutation.")]
    internal sealed class LocalSettingsPreferenceReader : ISettingsPreferenceReader
    {
        private readonly ApplicationSettingsBase settings;
        private readonly LocalFileSettingsProvider provider;
        private readonly string path;
        private readonly byte[] original;
        private readonly Dictionary<string, StoredPreference> values = new Dictionary<string, StoredPreference>(StringComparer.Ordinal);

        internal LocalSettingsPreferenceReader(ApplicationSettingsBase settings)
        {
            this.settings = settings;
            // The provider comes from AudioEnabled, and the exact type comparison rejects
            // subclasses of LocalFileSettingsProvider as well as other providers.
            provider = settings.Properties["AudioEnabled"].Provider as LocalFileSettingsProvider;
            if (provider == null || provider.GetType() != typeof(LocalFileSettingsProvider))
            {
                throw new ConfigurationErrorsException("Unsupported settings provider; no files changed.");
            }
            foreach (string key in new[] { "AudioEnabled", "TouchbackEnabled", "TouchbackPreferenceMigrated" })
            {
                SettingsProperty property = settings.Properties[key];
                // Each key must use that same provider instance, be a bool serialized as a string,
                // be user-scoped and carry no manageability attribute.
                if (property == null || !ReferenceEquals(property.Provider, provider) || property.PropertyType != typeof(bool) ||
                    property.SerializeAs != SettingsSerializeAs.String ||
                    !(property.Attributes[typeof(UserScopedSettingAttribute)] is UserScopedSettingAttribute) ||
                    property.Attributes[typeof(SettingsManageabilityAttribute)] != null)
                {
                    throw new ConfigurationErrorsException("Unsupported settings schema; no files changed.");
                }
            }
            path = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
            original = ReadBytes(path);
            // With no file there is nothing stored, so Current returns Missing for every key.
            if (original == null) { return; }
            XDocument document;
            using (MemoryStream input = new MemoryStream(original))
            using (XmlReader reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                document = XDocument.Load(reader);
            }
            if (document.Root == null || document.Root.Name != "configuration") { throw new ConfigurationErrorsException("Invalid settings document; original preserved."); }
            XElement[] groups = document.Root.Elements("userSettings").ToArray();
            if (groups.Length > 1) { throw new ConfigurationErrorsException("Ambiguous settings document; original preserved."); }
            if (groups.Length == 0) { return; }
            string settingsKey = Convert.ToString(settings.Context["SettingsKey"]);
            // The section name is the group name, plus a dot and the settings key when that key is
            // non-empty, encoded as an XML local name; for example, group G with key K gives G.K.
            string sectionName = XmlConvert.EncodeLocalName(Convert.ToString(settings.Context["GroupName"]) + (String.IsNullOrEmpty(settingsKey) ? "" : "." + settingsKey));
            XElement[] sections = groups[0].Elements(sectionName).ToArray();
            if (sections.Length > 1) { throw new ConfigurationErrorsException("Ambiguous settings section; original preserved."); }
            if (sections.Length == 0) { return; }
            XElement section = sections[0];
            // Sections loaded from another file or protected by a provider are rejected, as is any
            // child element other than setting.
            if (section.Attribute("configSource") != null || section.Attribute("configProtectionProvider") != null || section.Elements().Any(x => x.Name != "setting"))
            {
                throw new ConfigurationErrorsException("Unsupported settings section; no files changed.");
            }
            foreach (string key in new[] { "AudioEnabled", "TouchbackEnabled", "TouchbackPreferenceMigrated" })
            {
                XElement[] entries = section.Elements("setting").Where(x => (string)x.Attribute("name") == key).ToArray();
                if (entries.Length == 0) { continue; }
                // Duplicate entries for one key make that key Invalid rather than letting either
                // entry win.
                if (entries.Length != 1) { values[key] = StoredPreference.Invalid(); continue; }
                XElement entry = entries[0];
                XElement[] nested = entry.Elements("value").ToArray();
                // An entry is parsed only if serializeAs is String and its sole child is one value
                // element that has no child elements.
                values[key] = (string)entry.Attribute("serializeAs") == "String" && nested.Length == 1 && entry.Elements().Count() == 1 && !nested[0].HasElements ? Parse(nested[0].Value) : StoredPreference.Invalid();
            }
        }

        internal static StoredPreference Parse(string raw)
        {
            bool value;
            // Boolean.TryParse accepts True or False in any letter case; any other text gives
            // Invalid.
            if (!Boolean.TryParse(raw, out value)) { return StoredPreference.Invalid(); }
            return StoredPreference.Valid(value);
        }

        private static byte[] ReadBytes(string file)
        {
            // Only a missing file or directory yields null, and other I/O errors propagate to the
            // caller.
            try { return File.ReadAllBytes(file); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }

        public StoredPreference Current(string key)
        {
            StoredPreference value;
            // Keys not found in the file give Missing.
            return values.TryGetValue(key, out value) ? value : StoredPreference.Missing();
        }

        public StoredPreference Previous(string key)
        {
            // Any exception from the provider call becomes a ReadError state.
            try
            {
                SettingsPropertyValue previous = provider.GetPreviousVersion(settings.Context, settings.Properties[key]);
                if (previous == null) { return StoredPreference.Missing(); }
                object raw = previous.SerializedValue;
                // A null serialized value whose deserialized value is also null counts as absent,
                // not invalid.
                if (raw == null && previous.Deserialized && previous.PropertyValue == null) { return StoredPreference.Missing(); }
                return raw is string ? Parse((string)raw) : StoredPreference.Invalid();
            }
            catch (Exception) { return new StoredPreference { State = StoredPreferenceState.ReadError }; }
        }

        public bool CurrentUnchanged()
        {
            byte[] now = ReadBytes(path);
            // Two absent files count as unchanged, while a file that appeared or vanished counts
            // as changed.
            if (original == null || now == null) { return original == null && now == null; }
            // Compares SHA-256 digests of the construction-time bytes and the current bytes.
            using (SHA256 hash = SHA256.Create()) { return hash.ComputeHash(original).SequenceEqual(hash.ComputeHash(now)); }
        }
    }
}
