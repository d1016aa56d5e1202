/*
 * Tests the TouchBack pieces one at a time. TouchbackPolicy holds the enabled flag and a draft,
 * runs each commit, suspend or disable as a transition that cannot nest, and latches a release
 * failure that blocks new input until a later release succeeds. TouchbackInputState tracks held
 * inputs by key, each with its own release action. TouchbackBindingGate accepts a binding only for
 * its display in the current epoch. TouchbackObservation writes a trace line only while the
 * trace-folder variable names a folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PMPlayerWPF.Tests
{
    /// <summary>
    /// TouchBack: the policy that commits and suspends it, the held inputs it releases, the gate
    /// for HID bindings, and the trace of its effective state.
    /// </summary>
    public class TouchbackTests
    {
        [Fact]
        public void CommitReleasesThenSavesThenApplies()
        {
            var policy = new TouchbackPolicy();
            var order = new List<string>();
            policy.Load(false);
            policy.BeginEdit();
            policy.SetDraft(true);
            // The order is fixed: held inputs are released first, then the new value is saved,
            // then it is applied.
            policy.Commit(v => order.Add("save " + v), v => order.Add("apply " + v), () => order.Add("release"));
            Assert.Equal(new[] { "release", "save True", "apply True" }, order);
            Assert.True(policy.Enabled);
            Assert.True(policy.AllowsNewInput);
            Assert.False(policy.TransitionInProgress);
        }

        [Fact]
        public void AFailedSaveLeavesEnabledAsItWas()
        {
            var policy = new TouchbackPolicy();
            policy.Load(true);
            policy.SetDraft(false);
            bool applied = false;
            // This commit passes no release action. The save throws, so apply never runs, Enabled
            // stays true, and the transition flag is still cleared.
            Assert.Throws<IOException>(() => policy.Commit(v => { throw new IOException(); }, v => applied = true));
            Assert.True(policy.Enabled);
            Assert.False(applied);
            Assert.False(policy.TransitionInProgress);
        }

        [Fact]
        public void AFailedReleaseLatchesUntilAReleaseSucceeds()
        {
            var policy = new TouchbackPolicy();
            policy.Load(true);
            policy.SetDraft(false);
            bool saved = false;
            Assert.Throws<InvalidOperationException>(() =>
                policy.Commit(v => saved = true, v => { }, () => { throw new InvalidOperationException(); }));
            Assert.False(saved);
            Assert.True(policy.Enabled);
            Assert.True(policy.ReleaseFailed);
            Assert.False(policy.AllowsNewInput);
            // While the latch holds, TrySend refuses without calling the send action; the throwing
            // action proves it never ran.
            Assert.False(policy.TrySend(true, true, true, true, false, () => { throw new Exception("sent"); }));

            // A release that succeeds during Suspend clears the latch, so sending works again.
            policy.Suspend(() => { });
            Assert.False(policy.ReleaseFailed);
            bool sent = false;
            Assert.True(policy.TrySend(true, true, true, true, false, () => sent = true));
            Assert.True(sent);
        }

        [Fact]
        public void ANestedTransitionThrowsAndLeavesTheOuterOneRunning()
        {
            var policy = new TouchbackPolicy();
            policy.Load(true);
            bool inner = false;
            // After the inner Suspend is refused, the outer transition must still be in progress
            // and must end cleanly.
            policy.Suspend(() =>
            {
                Assert.Throws<InvalidOperationException>(() => policy.Suspend(() => inner = true));
                Assert.True(policy.TransitionInProgress);
            });
            Assert.False(inner);
            Assert.False(policy.TransitionInProgress);
        }

        [Fact]
        public void DisableReleasesOnlyWhenOnOrAfterAFailedRelease()
        {
            var policy = new TouchbackPolicy();
            int releases = 0, offs = 0;
            policy.Load(false);
            // Disable with TouchBack already off and no latched failure releases nothing.
            policy.Disable(() => releases++, () => offs++);
            Assert.Equal(0, releases);

            policy.Load(true);
            policy.Disable(() => releases++, () => offs++);
            Assert.Equal(1, releases);
            Assert.Equal(1, offs);
            Assert.False(policy.Enabled);

            // After a latched failure, Disable releases again even though TouchBack is off, and
            // the successful release clears the latch.
            policy.LatchInputFailure();
            policy.Disable(() => releases++, () => offs++);
            Assert.Equal(2, releases);
            Assert.False(policy.ReleaseFailed);
        }

        [Fact]
        public void SendingNeedsEveryCondition()
        {
            // Only the first case passes, with the first five flags true and the sixth false;
            // turning the sixth on, or any of the others shown off, blocks sending.
            Assert.True(TouchbackPolicy.CanSend(true, true, true, true, true, false));
            Assert.False(TouchbackPolicy.CanSend(true, true, true, true, true, true));
            Assert.False(TouchbackPolicy.CanSend(true, false, true, true, true, false));
            Assert.False(TouchbackPolicy.CanSend(true, true, true, false, true, false));
            Assert.False(TouchbackPolicy.CanSend(false, true, true, true, true, false));
        }

        [Fact]
        public void ReleaseAllKeepsFailuresHeldAndThrowsTheFirst()
        {
            var state = new TouchbackInputState();
            var released = new List<string>();
            var first = new IOException("first");
            state.Down("key:65", () => released.Add("key:65"));
            // Two of the four releases throw; ReleaseAll must still try every held input, keep the
            // failed ones, and wrap the first exception.
            state.Down("mouse:left", () => { throw first; });
            state.Down("mouse:right", () => { throw new IOException("second"); });
            state.Down("touch:1", () => released.Add("touch:1"));

            var error = Assert.Throws<InvalidOperationException>(() => state.ReleaseAll(() => true));
            Assert.Same(first, error.InnerException);
            Assert.Equal(new[] { "key:65", "touch:1" }, released);
            Assert.Equal(2, state.Count);
            Assert.True(state.Contains("mouse:left"));

            // A false result marks the session as stale: the inputs still held are dropped without
            // running their release actions.
            state.ReleaseAll(() => false);
            Assert.Equal(0, state.Count);
        }

        [Fact]
        public void AStaleSessionDropsAHeldInputWithoutReleasingIt()
        {
            var state = new TouchbackInputState();
            bool released = false;
            state.Down("touch:1", () => released = true);
            state.ReleaseOne("touch:1", () => false);
            Assert.False(released);
            Assert.False(state.Contains("touch:1"));
        }

        [Fact]
        public void ABindingIsCurrentOnlyForItsDisplayInTheCurrentEpoch()
        {
            var gate = new TouchbackBindingGate();
            gate.Begin(5);
            // The first argument must match the epoch begun, 5, and the other two must agree, as 2
            // and 2; 1 with 2, or uint.MaxValue with -1, is rejected.
            Assert.True(gate.IsCurrent(5, 2, 2));
            Assert.False(gate.IsCurrent(4, 2, 2));
            Assert.False(gate.IsCurrent(5, 1, 2));
            Assert.False(gate.IsCurrent(5, uint.MaxValue, -1));
        }

        [Fact]
        public void TheEffectiveStateIsTracedAsOneJsonLineWhenAFolderIsNamed()
        {
            string folder = Path.Combine(Path.GetTempPath(), "touchback-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The trace file name carries the process id, one file per process.
            string file = Path.Combine(folder, "state-" + Process.GetCurrentProcess().Id + ".jsonl");
            try
            {
                Environment.SetEnvironmentVariable("SYNREMOTE_TOUCHBACK_TRACE_DIR", folder);
                // Only this call runs with the folder set, so the file must hold the single line
                // for epoch 7.
                TouchbackObservation.Effective(true, 7);
                Environment.SetEnvironmentVariable("SYNREMOTE_TOUCHBACK_TRACE_DIR", null);
                TouchbackObservation.Effective(false, 8);

                string[] lines = File.ReadAllLines(file);
                Assert.Single(lines);
                // The line is one JSON object that opens with the phase and pid and carries the
                // epoch and enabled flag as fields.
                Assert.StartsWith("{\"phase\":\"effective\",\"pid\":" + Process.GetCurrentProcess().Id + ",", lines[0]);
                Assert.Contains(",\"epoch\":7,\"enabled\":true,", lines[0]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SYNREMOTE_TOUCHBACK_TRACE_DIR", null);
                // The recursive delete removes the trace file along with the folder.
                Directory.Delete(folder, true);
            }
        }
    }
}
