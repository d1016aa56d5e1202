/*
 * Hosts a settings dialog for the TouchBack and audio toggles, together with the helper types
 * behind them. The dialog loads the stored preferences, seeds a `TouchbackPolicy` with them and,
 * on OK, either passes the values to an owning `MainWindowX` or commits them through the policy
 * and saves them in the store. `TouchbackPolicy` keeps the live enabled flag and a draft, and it
 * marks a release transition in progress. A failed release is latched, and while it is latched no
 * new input is allowed. `TouchbackInputState` keeps release actions for held inputs, and
 * `TouchbackBindingGate` checks work against an epoch. `TouchbackSettingsStore` reads, migrates
 * and saves preferences, rolling back its in-memory values on failure.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace PMPlayerWPF
{
    public partial class SettingsDialog
    {
        /// <summary>
        /// Holds the live and draft TouchBack state for this dialog only.
        /// </summary>
        private readonly TouchbackPolicy edit = new TouchbackPolicy();

        public SettingsDialog()
        {
            InitializeComponent();
            PreferencesLoadResult loaded = TouchbackSettingsStore.LoadPreferences();
            // TouchBack starts enabled only when loading succeeded and the stored value was true.
            // Any load error forces it off.
            edit.Load(loaded.Success && loaded.Touchback);
            edit.BeginEdit();
            TouchbackToggle.IsChecked = edit.Enabled;
            AudioToggle.IsChecked = loaded.AudioValid && loaded.Audio;
            if (!loaded.Success)
                ShowSettingsError("Settings could not be loaded. TouchBack is disabled; the original file has been preserved.");
            VersionText.Text = GetVersionText();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            edit.SetDraft(TouchbackToggle.IsChecked == true);
            bool saved = false;
            try
            {
                MainWindowX owner = Owner as MainWindowX;
                if (owner != null)
                    owner.CommitTouchbackSettings(
                        TouchbackToggle.IsChecked == true,
                        AudioToggle.IsChecked == true,
                        delegate { saved = true; });
                else edit.Commit(delegate(bool value) {
                    // Runs inside `Commit` after the release step has succeeded. If saving throws,
                    // `saved` stays false and the exception reaches the catch below.
                    TouchbackSettingsStore.Save(value, AudioToggle.IsChecked == true);
                    saved = true;
                }, delegate { });
            }
            catch (Exception)
            {
                // The message depends on whether storage was written before the failure. The
                // dialog stays open so OK can be retried.
                ShowSettingsError(saved
                    ? "Settings were saved but could not be applied. Please retry or restart SynCast Remote."
                    : "Settings were not saved. The previous preference is retained; input stays paused if release failed. Please retry Ok or cancel.");
                return;
            }
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            edit.Cancel();
            DialogResult = false;
            Close();
        }

        internal void ShowSettingsError(string message)
        {
            SettingsError.Text = message;
            SettingsError.Visibility = Visibility.Visible;
            // Grows the window to a fixed height when the error text is shown.
            Height = 490;
        }

        private void CaptionBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private static string GetVersionText()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version == null) return "V1.0.001";
            string s = version.ToString();
            return String.IsNullOrWhiteSpace(s) ? "V1.0.001" : ("V" + s);
        }
    }

    /// <summary>
    /// `draft` holds the pending choice while editing, and `Enabled` is the committed state.
    /// `quiescing` is true only while `Suspend` runs, and `ReleaseFailed` latches a failed release
    /// until a later release succeeds or a reload happens.
    /// </summary>
    internal sealed class TouchbackPolicy
    {
        bool draft;
        bool quiescing;
        public bool Enabled { get; private set; }
        public bool TransitionInProgress { get { return quiescing; } }
        public bool ReleaseFailed { get; private set; }
        public bool AllowsNewInput { get { return Enabled && !quiescing && !ReleaseFailed; } }
        public void LatchInputFailure() { ReleaseFailed = true; }
        /// <summary>
        /// Only clears the failure latch when no transition is running.
        /// </summary>
        public void BeginSession() { if (!quiescing) ReleaseFailed = false; }
        public static bool ParsePreference(object value) { return value is bool && (bool)value; }
        /// <summary>
        /// Every condition must be true and `modal` false. For example, all true with `modal` true
        /// returns false.
        /// </summary>
        public static bool CanSend(bool enabled, bool currentSession, bool operation, bool capability, bool foreground, bool modal)
        { return enabled && currentSession && operation && capability && foreground && !modal; }
        /// <summary>
        /// Resets every flag. The dialog uses this to seed the policy from storage.
        /// </summary>
        public void Load(bool value) { Enabled = value; draft = value; ReleaseFailed = false; quiescing = false; }
        public void BeginEdit() { draft = Enabled; }
        public void SetDraft(bool value) { draft = value; }
        public void Cancel() { draft = Enabled; }
        public void Commit(Action<bool> save, Action<bool> apply)
        {
            Commit(save, apply, delegate { });
        }
        /// <summary>
        /// Order matters: release first, then save the draft, then set `Enabled`, then apply. If
        /// release or save throws, `Enabled` keeps its old value.
        /// </summary>
        public void Commit(Action<bool> save, Action<bool> apply, Action release)
        {
            Suspend(delegate { release(); }, delegate
            {
                save(draft);
                Enabled = draft;
                apply(Enabled);
            });
        }
        public void Suspend(Action release) { Suspend(release, delegate { }); }
        void Suspend(Action release, Action completion)
        {
            // Rejects reentrant transitions, for example a `Commit` started from inside a release
            // callback.
            if (quiescing) throw new InvalidOperationException("TouchBack transition already in progress");
            quiescing = true;
            try
            {
                // A failed release sets the latch and rethrows, so `completion` is skipped and
                // `AllowsNewInput` stays false.
                try { release(); ReleaseFailed = false; }
                catch { ReleaseFailed = true; throw; }
                completion();
            }
            finally { quiescing = false; }
        }
        public void Disable(Action release, Action applyOff)
        {
            // Skips the work when already off, unless a failed release still needs retrying.
            if (!Enabled && !ReleaseFailed) return;
            Suspend(release, delegate
            {
                Enabled = false; draft = false; applyOff();
            });
        }
        public bool TrySend(bool currentSession, bool operation, bool capability, bool foreground, bool modal, Action sink)
        {
            // `AllowsNewInput` replaces the caller's enabled flag, so a disabled policy, a running
            // transition or a latched failure each block sending.
            if (!CanSend(AllowsNewInput, currentSession, operation, capability, foreground, modal)) return false;
            sink(); return true;
        }
    }

    internal static class TouchbackObservation
    {
        static readonly object sync = new object();
        /// <summary>
        /// Writes nothing unless the trace directory environment variable is set.
        /// </summary>
        public static void Effective(bool enabled, long epoch)
        {
            string directory = Environment.GetEnvironmentVariable("SYNREMOTE_TOUCHBACK_TRACE_DIR");
            if (String.IsNullOrEmpty(directory)) return;
            try
            {
                int pid = Process.GetCurrentProcess().Id;
                // Ticks since 1970-01-01 UTC, divided into milliseconds, give Unix milliseconds.
                long wall = (DateTime.UtcNow.Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerMillisecond;
                // Builds one JSON object per line, including the high-resolution timestamp and its
                // frequency so readers can convert it.
                string line = "{\"phase\":\"effective\",\"pid\":" + pid +
                    ",\"wall_ms\":" + wall + ",\"epoch\":" + epoch +
                    ",\"enabled\":" + (enabled ? "true" : "false") +
                    ",\"qpc\":" + Stopwatch.GetTimestamp() +
                    ",\"qpc_frequency\":" + Stopwatch.Frequency + "}\n";
                // The lock serializes appends from threads in this process. Each process writes to
                // its own file, named by its id.
                lock (sync) System.IO.File.AppendAllText(System.IO.Path.Combine(directory,
                    "state-" + pid + ".jsonl"), line);
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            catch (NotSupportedException) { }
        }
    }

    internal sealed class TouchbackInputState
    {
        /// <summary>
        /// Maps each held input id to the action that releases it. A repeated `Down` replaces the
        /// earlier action.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, Action> held =
            new System.Collections.Generic.Dictionary<string, Action>();
        public int Count { get { return held.Count; } }
        public bool Contains(string id) { return held.ContainsKey(id); }
        public void Down(string id, Action release) { held[id] = release; }
        public void Up(string id) { held.Remove(id); }
        public void Clear() { held.Clear(); }
        public void ReleaseOne(string id, Func<bool> validSession)
        {
            Action release;
            if (!held.TryGetValue(id, out release)) return;
            // When the session is no longer valid, the entry is dropped without calling its
            // release.
            if (!validSession()) { held.Remove(id); return; }
            // If `release` throws, the entry stays held and the exception propagates.
            release();
            held.Remove(id);
        }
        /// <summary>
        /// Works from a copy of the entries so they can be removed during the loop. The session is
        /// rechecked before each release, and if it becomes invalid, everything left is cleared.
        /// </summary>
        public void ReleaseAll(Func<bool> validSession)
        {
            if (!validSession()) { Clear(); return; }
            Exception failure = null;
            foreach (System.Collections.Generic.KeyValuePair<string, Action> pair in
                new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Action>>(held))
            {
                if (!validSession()) { Clear(); break; }
                // A failing release keeps its entry and the loop continues. After all entries are
                // tried, the first failure is rethrown wrapped.
                try { pair.Value(); held.Remove(pair.Key); }
                catch (Exception e) { if (failure == null) failure = e; }
            }
            if (failure != null) throw new InvalidOperationException(
                "TouchBack release failed; input remains paused", failure);
        }
    }

    internal sealed class TouchbackBindingGate
    {
        /// <summary>
        /// Read and written atomically through `Interlocked`, so other threads see a whole 64-bit
        /// value.
        /// </summary>
        long epoch;
        public long Epoch { get { return System.Threading.Interlocked.Read(ref epoch); } }
        public void Begin(long value) { System.Threading.Interlocked.Exchange(ref epoch, value); }
        /// <summary>
        /// Work is current only if its captured epoch still matches and its binding equals a
        /// non-negative display. Captured 5, epoch 5, binding 2 and display 2 give true, while
        /// display -1 gives false.
        /// </summary>
        public bool IsCurrent(long captured, uint binding, int display) { return display >= 0 && captured == Epoch && (int)binding == display; }
    }

    internal static class TouchbackSettingsStore
    {
        /// <summary>
        /// Optional override for building the preference reader, used when set instead of the local
        /// reader.
        /// </summary>
        internal static Func<System.Configuration.ApplicationSettingsBase, ISettingsPreferenceReader> ReaderFactory;
        /// <summary>
        /// Cache of the last load or save outcome, read by `ReadError` and `ReadAudio`.
        /// </summary>
        static PreferencesLoadResult loaded;
        public static string ReadError { get { return loaded == null ? null : loaded.Error; } }
        internal static void ResetReadState() { loaded = null; }
        static ISettingsPreferenceReader Reader(System.Configuration.ApplicationSettingsBase settings)
        {
            return ReaderFactory == null ? new LocalSettingsPreferenceReader(settings) : ReaderFactory(settings);
        }
        static StoredPreference Resolve(ISettingsPreferenceReader reader, string key, out bool missing)
        {
            StoredPreference current = reader.Current(key);
            missing = current.State == StoredPreferenceState.Missing;
            if (!missing) return current;
            StoredPreference previous = reader.Previous(key);
            // A missing current value falls back to the previous value, then to a valid false.
            return previous.State != StoredPreferenceState.Missing ? previous : StoredPreference.Valid(false);
        }
        internal static PreferencesLoadResult LoadPreferences()
        {
            PreferencesLoadResult result = new PreferencesLoadResult();
            try
            {
                Properties.Settings settings = Properties.Settings.Default;
                // Reloads first so the values come from storage and not from earlier in-memory
                // edits.
                settings.Reload(); ISettingsPreferenceReader reader = Reader(settings);
                bool missingAudio, missingTouchback;
                StoredPreference audio = Resolve(reader, "AudioEnabled", out missingAudio);
                StoredPreference touchback = Resolve(reader, "TouchbackEnabled", out missingTouchback);
                StoredPreference migrated = reader.Current("TouchbackPreferenceMigrated");
                result.AudioValid = audio.State == StoredPreferenceState.Valid;
                result.Audio = result.AudioValid && audio.Value;
                result.Touchback = touchback.State == StoredPreferenceState.Valid && touchback.Value;
                // Any invalid or unreadable value turns into an error result, and the caller then
                // treats TouchBack as off.
                if (!result.AudioValid || touchback.State != StoredPreferenceState.Valid ||
                    migrated.State == StoredPreferenceState.Invalid || migrated.State == StoredPreferenceState.ReadError)
                    throw new System.Configuration.ConfigurationErrorsException("Saved settings are invalid.");
                // Migration: if either key was missing, the resolved values are written back and
                // marked as migrated.
                if (missingAudio || missingTouchback) SaveCore(result.Touchback, result.Audio, reader);
            }
            catch (Exception)
            { result.Error = "Settings could not be loaded or migrated. TouchBack is disabled; the original file was preserved."; }
            loaded = result;
            return result;
        }
        public static bool ReadTouchback()
        {
            PreferencesLoadResult result = LoadPreferences();
            return result.Success && result.Touchback;
        }

        public static bool ReadAudio()
        {
            // Loads lazily once. Later calls use the cached result, including one set by `Save`.
            if (loaded == null) LoadPreferences();
            return loaded.AudioValid && loaded.Audio;
        }

        static void SaveCore(bool touchback, bool audio, ISettingsPreferenceReader reader)
        {
            Properties.Settings settings = Properties.Settings.Default;
            // Snapshots the in-memory values so a failure can restore them.
            bool previousTouchback = settings.TouchbackEnabled;
            bool previousAudio = settings.AudioEnabled;
            bool previousMigrated = settings.TouchbackPreferenceMigrated;
            // Checked both before and after the assignments. If either check fails, the save is
            // aborted so it never overwrites a change the reader reports.
            if (!reader.CurrentUnchanged())
                throw new System.Configuration.ConfigurationErrorsException("Settings changed; reopen Settings before retrying.");
            try
            {
                settings.TouchbackEnabled = touchback;
                settings.AudioEnabled = audio;
                settings.TouchbackPreferenceMigrated = true;
                if (!reader.CurrentUnchanged())
                    throw new System.Configuration.ConfigurationErrorsException("Settings changed; reopen Settings before retrying.");
                settings.Save();
            }
            catch { settings.TouchbackEnabled = previousTouchback; settings.AudioEnabled = previousAudio; settings.TouchbackPreferenceMigrated = previousMigrated; throw; }
        }

        public static void Save(bool touchback, bool audio)
        {
            try
            {
                Properties.Settings settings = Properties.Settings.Default;
                settings.Reload();
                SaveCore(touchback, audio, Reader(settings));
                // On success, the cache is replaced with a valid result that matches what was
                // written.
                loaded = new PreferencesLoadResult { Audio = audio, AudioValid = true, Touchback = touchback };
            }
            catch
            {
                if (loaded == null) loaded = new PreferencesLoadResult();
                // Marks the cached result as failed, so `Success` becomes false while `AudioValid`
                // is kept.
                loaded.Error = "Settings were not saved; the previous preference is retained.";
                throw;
            }
        }
    }

    internal sealed class StoredPreference
    {
        internal StoredPreferenceState State;
        internal bool Value;
        internal static StoredPreference Missing() { return new StoredPreference { State = StoredPreferenceState.Missing }; }
        internal static StoredPreference Valid(bool v) { return new StoredPreference { State = StoredPreferenceState.Valid, Value = v }; }
        internal static StoredPreference Invalid() { return new StoredPreference { State = StoredPreferenceState.Invalid }; }
    }

    internal sealed class PreferencesLoadResult
    {
        internal bool Audio;
        internal bool Touchback;
        internal bool AudioValid;
        internal string Error;
        /// <summary>
        /// A result counts as successful exactly when no error text was set.
        /// </summary>
        internal bool Success { get { return Error == null; } }
    }
}
