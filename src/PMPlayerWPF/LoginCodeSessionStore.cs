using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
namespace PMPlayerWPF
{
    /// <summary>
    /// Remembered login codes live only in memory and only as cloned values.
    /// Storage never moves a source record into its own memory; callers operate
    /// on a copy and wipe it deterministically after the attempt.
    /// </summary>
    internal sealed class LoginCodeSessionStore<T> : IDisposable where T : class, IDisposable
    {
        /// <summary>
        /// The clone delegate must return an independent copy, because stored records and records
        /// handed to callers all come from it.
        /// </summary>
        readonly Func<T, T> clone;
        readonly Func<T, bool> hasCode;
        readonly Dictionary<string, T> records = new Dictionary<string, T>();
        public LoginCodeSessionStore(Func<T, T> clone, Func<T, bool> hasCode = null)
        {
            this.clone = clone;
            // Without a predicate, any stored record counts as a remembered code.
            this.hasCode = hasCode ?? (record => true);
        }
        public bool HasRememberedCode(string key)
        {
            T record;
            return key != null && records.TryGetValue(key, out record) && hasCode(record);
        }
        public void Save(string key, T record)
        {
            if (key == null) return;
            // Cloning happens before the old entry is removed, so if clone throws, the previous
            // copy stays stored.
            var copy = clone(record);
            Remove(key);                  // replaces manage (and wipes) the older copy
            records.Add(key, copy);
        }
        public bool TryCopy(string key, out T record)
        {
            T source;
            // The caller owns this clone and must dispose it, since the stored copy is never
            // handed out.
            record = key != null && records.TryGetValue(key, out source) ? clone(source) : null;
            return record != null;
        }
        public void Remove(string key)
        {
            T record;
            if (key != null && records.TryGetValue(key, out record)) { records.Remove(key); record.Dispose(); }
        }
        public void Clear()
        {
            foreach (var record in records.Values) record.Dispose();
            records.Clear();
        }
        public void Dispose() { Clear(); }
    }
    internal static class LoginCodeMemoryPolicy
    {
        public static bool IsValidCode(string text)
        {
            // Exactly four digits with no leading zero: "1234" passes, "0123" and "123" fail. \z
            // also rejects a trailing newline.
            return text != null && Regex.IsMatch(text, @"\A[1-9][0-9]{3}\z");
        }
        // Only a credential actually entered by the user may replace/forget
        // memory. A remembered credential that fails is reported but is not
        // destroyed by a later, possibly wrong, manual entry.
        public static bool ShouldForget(LoginCodeCredentialOrigin origin, bool authenticationFailed)
        {
            // A failed code that was remembered, not typed, keeps its entry.
            return authenticationFailed && origin == LoginCodeCredentialOrigin.UserEntered;
        }
    }
}
