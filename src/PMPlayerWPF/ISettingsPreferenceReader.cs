/*
 * Declares a by-key reader of current and previous stored preferences, and the states such a
 * preference can take.
 */
namespace PMPlayerWPF
{
    internal enum StoredPreferenceState
    {
        Missing,
        Valid,
        Invalid,
        ReadError
    }

    internal interface ISettingsPreferenceReader
    {
        StoredPreference Current(string key);
        StoredPreference Previous(string key);
        bool CurrentUnchanged();
    }
}
