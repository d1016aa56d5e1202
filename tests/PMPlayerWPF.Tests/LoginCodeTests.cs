/*
 * Exercises the session store for login codes, the code policy, the identity keys and the
 * connection attempt gate. The store is built with two delegates: one clones a record through Copy
 * and logs each clone, the other judges whether a held record's password is a valid code. Through
 * the clone log the tests reach the exact instances the store holds. That lets them check that
 * replacing, removing or clearing leaves those instances with a null password, and that TryCopy
 * hands out a separate copy. Policy and key tests fix the accepted code format, when a failed code
 * is forgotten, and the key strings built from an endpoint.
 */
using System.Collections.Generic;
using PeerMedia;
using Xunit;

namespace PMPlayerWPF.Tests
{
    /// <summary>
    /// Login codes remembered for the session, over BelongingsRecordManaged as UserControl1 builds
    /// the store, and the gate that lets one connection attempt run at a time.
    /// </summary>
    public class LoginCodeTests
    {
        /// <summary>
        /// Every record the clone delegate produces, in creation order; in the test that indexes
        /// it, only Save calls reach the delegate, so index i is the i-th Save.
        /// </summary>
        readonly List<BelongingsRecordManaged> clones = new List<BelongingsRecordManaged>();

        LoginCodeSessionStore<BelongingsRecordManaged> Store()
        {
            return new LoginCodeSessionStore<BelongingsRecordManaged>(source =>
            {
                BelongingsRecordManaged clone = new BelongingsRecordManaged();
                clone.Copy(source);
                clones.Add(clone);
                return clone;
            }, record => LoginCodeMemoryPolicy.IsValidCode(record.m_Password));
        }

        static BelongingsRecordManaged Record(string code)
        {
            return new BelongingsRecordManaged { m_Password = code, m_Address = "10.1.2.3", m_Port = 6625 };
        }

        [Fact]
        public void ASavedCodeComesBackAsAnIndependentCopy()
        {
            var store = Store();
            BelongingsRecordManaged source = Record("4821");
            store.Save("k", source);
            // Changing the source after Save must not reach the stored code, which shows Save kept
            // its own clone.
            source.m_Password = "9999";

            BelongingsRecordManaged copy;
            Assert.True(store.HasRememberedCode("k"));
            Assert.True(store.TryCopy("k", out copy));
            Assert.Equal("4821", copy.m_Password);
            // Disposing the copy that was handed out must not affect the stored record; the second
            // TryCopy still reads 4821.
            copy.Dispose();

            BelongingsRecordManaged again;
            Assert.True(store.TryCopy("k", out again));
            Assert.Equal("4821", again.m_Password);
        }

        [Fact]
        public void OnlyAValidCodeCountsAsRemembered()
        {
            var store = Store();
            store.Save("k", Record("0123"));
            Assert.False(store.HasRememberedCode("k"));
            Assert.False(store.HasRememberedCode("other"));
        }

        [Fact]
        public void ReplaceRemoveAndClearDisposeWhatTheStoreHeld()
        {
            var store = Store();
            store.Save("a", Record("1111"));
            BelongingsRecordManaged first = clones[0];
            store.Save("a", Record("2222"));
            // Saving again under "a" is expected to dispose the first clone, seen here as its
            // password turning null.
            Assert.Null(first.m_Password);

            BelongingsRecordManaged second = clones[1];
            store.Remove("a");
            Assert.Null(second.m_Password);
            Assert.False(store.HasRememberedCode("a"));

            store.Save("b", Record("3333"));
            store.Save("c", Record("4444"));
            store.Clear();
            Assert.Null(clones[2].m_Password);
            Assert.Null(clones[3].m_Password);
            BelongingsRecordManaged none;
            Assert.False(store.TryCopy("b", out none));
        }

        [Fact]
        public void ANullKeyIsIgnored()
        {
            var store = Store();
            store.Save(null, Record("1234"));
            BelongingsRecordManaged copy;
            // A null key must be dropped before the clone delegate runs, so no clone is logged,
            // and Remove(null) must not throw.
            Assert.Empty(clones);
            Assert.False(store.HasRememberedCode(null));
            Assert.False(store.TryCopy(null, out copy));
            store.Remove(null);
        }

        [Fact]
        public void AValidCodeIsFourDigitsWithoutALeadingZero()
        {
            Assert.True(LoginCodeMemoryPolicy.IsValidCode("1234"));
            // A leading zero, three digits and a trailing newline each fail; among these cases
            // only "1234" passes.
            Assert.False(LoginCodeMemoryPolicy.IsValidCode("0123"));
            Assert.False(LoginCodeMemoryPolicy.IsValidCode("123"));
            Assert.False(LoginCodeMemoryPolicy.IsValidCode("1234\n"));
            Assert.False(LoginCodeMemoryPolicy.IsValidCode(null));
        }

        [Fact]
        public void OnlyAFailedCodeTheUserEnteredIsForgotten()
        {
            // A code is forgotten only when the user typed it and the attempt failed; a remembered
            // code, a success, or no code keeps it.
            Assert.True(LoginCodeMemoryPolicy.ShouldForget(LoginCodeCredentialOrigin.UserEntered, true));
            Assert.False(LoginCodeMemoryPolicy.ShouldForget(LoginCodeCredentialOrigin.Remembered, true));
            Assert.False(LoginCodeMemoryPolicy.ShouldForget(LoginCodeCredentialOrigin.UserEntered, false));
            Assert.False(LoginCodeMemoryPolicy.ShouldForget(LoginCodeCredentialOrigin.None, true));
        }

        [Fact]
        public void TheIdentityKeyNeedsAUidAndStableIdLeavesOutWayAndJidOnTheLan()
        {
            Assert.Equal("1:a1b2:10.1.2.3:6625:", LoginCodeIdentity.Key("a1b2", 1, "10.1.2.3", 6625, ""));
            Assert.Equal("2:a1b2:10.1.2.3:6625:r@x", LoginCodeIdentity.Key("a1b2", 2, "10.1.2.3", 6625, "r@x"));
            Assert.Null(LoginCodeIdentity.Key("", 1, "10.1.2.3", 6625, ""));
            Assert.Null(LoginCodeIdentity.Key("0000", 1, "10.1.2.3", 6625, ""));

            // With a uid, StableId is uid, address and port joined by dashes, as "u7-h-80",
            // leaving out way and jid. With an empty uid it falls back to "endpoint-" followed by
            // address, port, way and jid.
            Assert.Equal("u7-h-80", LoginCodeIdentity.StableId("u7", 1, "h", 80, "j"));
            Assert.Equal("endpoint-h-80-2-j", LoginCodeIdentity.StableId("", 2, "h", 80, "j"));
        }

        [Fact]
        public void OnlyTheNewestUncancelledAttemptIsCurrent()
        {
            var gate = new ConnectionAttemptGate();
            // Begin hands out a token, and IsCurrent holds only for the latest token while it is
            // neither cancelled nor completed.
            long first = gate.Begin();
            Assert.True(gate.IsCurrent(first));

            long second = gate.Begin();
            Assert.False(gate.IsCurrent(first));
            // Completing the older token must leave the newer one current.
            gate.Complete(first);
            Assert.True(gate.IsCurrent(second));

            // Cancel takes no token and ends whichever attempt is current.
            gate.Cancel();
            Assert.False(gate.IsCurrent(second));

            long third = gate.Begin();
            gate.Complete(third);
            // Completing the current token also stops it being current.
            Assert.False(gate.IsCurrent(third));
        }
    }
}
