/*
 * Drives PBCCommandAssistant against a fake receiver that overrides the three issue methods. The
 * fake accepts or refuses each issue. When it accepts and Reply is set, it calls the handler at
 * once with a copy of Reply; when Reply is null it never calls it, so a waiting call blocks until
 * cancelled or timed out. The tests fix how the assistant reduces each outcome to one int: a
 * waited reply's ErrorCode in one case, ECM_ERROR_NONE for an accepted unwaited issue, and
 * ECM_ERROR_FUNCTION_FAILED for a null target, a refusal, a cancelled or timed-out wait, and the
 * DUPLICATED replies shown.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NSSModel;
using PeerMedia;
using Xunit;

namespace PMPlayerWPF.Tests
{
    /// <summary>
    /// Commands and jobs issued to a receiver, with a playback link of the test's that plays the
    /// receiver.
    /// </summary>
    public class PBCCommandAssistantTests
    {
        /// <summary>
        /// The success and failure codes as ints, to compare directly with the assistant's int
        /// results.
        /// </summary>
        const int None = (int)ECM_ERROR.ECM_ERROR_NONE;
        const int Failed = (int)ECM_ERROR.ECM_ERROR_FUNCTION_FAILED;

        /// <summary>
        /// Accepts or refuses each issue, and answers it at once with Reply, or never when Reply
        /// is null.
        /// </summary>
        sealed class Receiver : PMPBCManaged
        {
            public bool Accept = true;
            public Dictionary<string, object> Reply = new Dictionary<string, object>();
            public readonly PMJobManaged Job = new PMJobManaged();
            /// <summary>
            /// Set on entry to the four-argument form, so a test can wait until the command has
            /// really been issued before checking that the caller still blocks.
            /// </summary>
            public readonly ManualResetEventSlim Issued = new ManualResetEventSlim();

            public override bool IssueCommand2Peer(string command, Dictionary<string, object> argument, PBCReturnHandler handler, uint exchangeID)
            {
                Issued.Set();
                // The handler gets a fresh copy of Reply, so a handler that changes it cannot
                // alter later replies.
                if (Accept && Reply != null && handler != null) handler(new Dictionary<string, object>(Reply), new Dictionary<string, object>());
                return Accept;
            }

            public override bool IssueCommand2Peer(string command, Dictionary<string, object> argument, PBCReturnHandler handler, uint exchangeID, PBCReturnHandler userData)
            {
                // Unlike the other form, this one adds userData to the reply under "UserData" and
                // does not check the handler for null.
                if (Accept && Reply != null)
                    handler(new Dictionary<string, object>(Reply) { { "UserData", userData } }, new Dictionary<string, object>());
                return Accept;
            }

            public override PMJobManaged IssueJob2Peer(string jobName, Dictionary<string, object> argument, JobEventHandler handler)
            {
                // A refused job returns null instead of Job, which the assistant must report as a
                // failure.
                if (!Accept) return null;
                if (Reply != null && handler != null) handler(new Dictionary<string, object>(Reply), new Dictionary<string, object>());
                return Job;
            }
        }

        static Dictionary<string, object> Error(ECM_ERROR error)
        {
            return new Dictionary<string, object> { { "ErrorCode", (int)error } };
        }

        [Fact]
        public void AWaitedCommandGivesTheReceiversErrorCode()
        {
            var assistant = new PBCCommandAssistant();
            var receiver = new Receiver();
            // A waited issue with an empty reply, which has no ErrorCode key, is expected to come
            // back as success.
            Assert.Equal(None, assistant.IssueTo(receiver, "Cmd", null, 1u, true, false));

            receiver.Reply = new Dictionary<string, object> { { "ErrorCode", 42 } };
            // Here the raw ErrorCode 42 is returned. The next case, with the last flag false,
            // expects a DUPLICATED reply to come back as Failed rather than as its own code.
            Assert.Equal(42, assistant.IssueTo(receiver, "Cmd", null, 1u, true, true));

            receiver.Reply = Error(ECM_ERROR.ECM_ERROR_DUPLICATED);
            Assert.Equal(Failed, assistant.IssueTo(receiver, "Cmd", null, 1u, true, false));

            receiver.Reply = null;
            // Not waiting, with no reply ever sent, still succeeds because the accepted issue
            // alone decides the result.
            Assert.Equal(None, assistant.IssueTo(receiver, "Cmd", null, 1u, false, false));
        }

        [Fact]
        public void ANullTargetOrARefusedIssueFails()
        {
            var assistant = new PBCCommandAssistant();
            var receiver = new Receiver { Accept = false };
            PMJobManaged job = null;
            // Each form must fail on a null target and on a refused issue, whatever its wait
            // flags, and the job must stay null.
            Assert.Equal(Failed, assistant.IssueTo(null, "Cmd", null, 1u, true, false));
            Assert.Equal(Failed, assistant.IssueTo(null, "Cmd", null, delegate { }, 1u, true, false));
            Assert.Equal(Failed, assistant.IssueJobTo(null, "Job", null, ref job, true, false));
            Assert.Equal(Failed, assistant.IssueTo(receiver, "Cmd", null, 1u, true, false));
            Assert.Equal(Failed, assistant.IssueTo(receiver, "Cmd", null, delegate { }, 1u, false, false));
            Assert.Equal(Failed, assistant.IssueJobTo(receiver, "Job", null, ref job, true, false, 1));
            Assert.Null(job);
        }

        [Fact]
        public void TheCallbackFormHandsTheReplyToTheCallback()
        {
            var assistant = new PBCCommandAssistant();
            var receiver = new Receiver { Reply = Error(ECM_ERROR.ECM_ERROR_DUPLICATED) };
            var replies = new List<Dictionary<string, object>>();
            // The callback sees the reply in both calls, even when the waited result is Failed.
            // The first reply carries no "UserData" key, and the second still holds the DUPLICATED
            // code although the unwaited call returns 0.
            Assert.Equal(Failed, assistant.IssueTo(receiver, "Cmd", null, (reply, output) => replies.Add(reply), 1u, true, false));
            Assert.Equal(0, assistant.IssueTo(receiver, "Cmd", null, (reply, output) => replies.Add(reply), 1u, false, false));
            Assert.Equal(2, replies.Count);
            Assert.False(replies[0].ContainsKey("UserData"));
            Assert.Equal((int)ECM_ERROR.ECM_ERROR_DUPLICATED, replies[1]["ErrorCode"]);
        }

        [Fact]
        public void CancelWaitReleasesAWaiter()
        {
            var assistant = new PBCCommandAssistant();
            var receiver = new Receiver { Reply = null };
            // The call runs on another thread because Reply is null and nothing but CancelWait
            // would release it.
            Task<int> waiting = Task.Run(() => assistant.IssueTo(receiver, "Cmd", null, 1u, true, false));
            Assert.True(receiver.Issued.Wait(5000));
            // The pause gives the call time to enter its wait after issuing; the next assertion
            // shows it is blocked, not finished.
            Thread.Sleep(100);
            Assert.False(waiting.IsCompleted);
            // CancelWait must release the blocked caller, which then returns Failed.
            assistant.CancelWait();
            Assert.True(waiting.Wait(5000));
            Assert.Equal(Failed, waiting.Result);
        }

        [Fact]
        public void AWaitedJobIsHandedOutOnlyOnSuccessAndTheTimedFormFailsAtItsTimeout()
        {
            var assistant = new PBCCommandAssistant();
            var receiver = new Receiver();
            PMJobManaged job = null;
            Assert.Equal(None, assistant.IssueJobTo(receiver, "Job", null, ref job, true, false));
            // On success the job out parameter is the receiver's own Job instance.
            Assert.Same(receiver.Job, job);

            job = null;
            receiver.Reply = Error(ECM_ERROR.ECM_ERROR_DUPLICATED);
            Assert.Equal(Failed, assistant.IssueJobTo(receiver, "Job", null, ref job, true, false));
            Assert.Null(job);

            receiver.Reply = null;
            // The trailing argument selects the timed form; with no reply it must fail once the
            // wait runs out, and leave the job null.
            Assert.Equal(Failed, assistant.IssueJobTo(receiver, "Job", null, ref job, true, false, 1));
            Assert.Null(job);
        }
    }
}
