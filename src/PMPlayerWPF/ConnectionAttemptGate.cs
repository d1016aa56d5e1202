namespace PMPlayerWPF
{
    /// <summary>
    /// The native connection callback can outlive the C# callback. Exactly one
    /// native result may be consumed for each cancellable attempt; a late result
    /// must never authenticate a different endpoint or replace trust state.
    /// </summary>
    internal sealed class ConnectionAttemptGate
    {
        long generation;
        bool active;
        public long Begin()
        {
            active = true;
            // Each attempt gets a new ticket, so results carrying an older one fail IsCurrent.
            return ++generation;
        }
        public void Cancel()
        {
            active = false;
            generation++;        // invalidates an in-flight native result
        }
        public bool IsCurrent(long ticket)
        {
            return active && generation == ticket;
        }
        public void Complete(long ticket)
        {
            // A stale ticket cannot end a newer attempt.
            if (generation == ticket) active = false;
        }
    }
}
