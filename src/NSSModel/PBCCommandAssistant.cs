/*
 * Sends commands and jobs to a peer through PMPBCManaged and can block until the peer's reply
 * arrives. Each issue method resets a shared AutoResetEvent, passes one of the private handlers as
 * the reply callback, and then waits on the event. The handler stores the reply's error code in
 * m_WorkingResult and sets the event, and the issuer then returns that code. CancelWait releases a
 * waiting issuer early with a failure code. The event and the result field belong to the instance,
 * so overlapping calls on one instance share them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Linq;
using NSSModel;

namespace NSSModel
{
    public class PBCCommandAssistant
    {
        /// <summary>
        /// Auto-reset, so each Set releases one WaitOne and the event goes back to unsignaled. A
        /// Set with no waiter stays pending until the next issue call resets it.
        /// </summary>
        AutoResetEvent m_CMDReturnEvent = new AutoResetEvent(false);
        /// <summary>
        /// Holds the result of the latest issue call: 0 on success, otherwise an ECM_ERROR value.
        /// The issuer, the reply handlers and CancelWait all write it.
        /// </summary>
        int m_WorkingResult = 0;

        /// <summary>
        /// Issues a command. With bWait false it registers no reply callback and returns 0 as soon
        /// as IssueCommand2Peer accepts the command. With bWait true it returns the peer's error
        /// code once OnCmdReturn signals.
        /// </summary>
        public int IssueTo(PeerMedia.PMPBCManaged Target,
            String Command,
            Dictionary<String, Object> Argument,
            UInt32 ExchangeID,
            bool bWait,
            bool bLockThread)
        {
            if (Target == null) return (int)PeerMedia.ECM_ERROR.ECM_ERROR_FUNCTION_FAILED;

            m_WorkingResult = 0;
            PeerMedia.PBCReturnHandler pbcReturnHandler = null;
            if (bWait) 
            {
                pbcReturnHandler = OnCmdReturn;
                // The event is reset before the command goes out, so a signal left over from an
                // earlier reply or from CancelWait cannot end this wait at once.
                m_CMDReturnEvent.Reset(); 
            }            

            bool theResult = Target.IssueCommand2Peer(
                Command,
                Argument,
                pbcReturnHandler,
                ExchangeID);

            if (!theResult)
            {
                m_WorkingResult = (int)PeerMedia.ECM_ERROR.ECM_ERROR_FUNCTION_FAILED;
            }
            else if (bWait)
            {
                PMSystem.OutputDebugMessage_F("Issue cmd, {0} and wait for result", Command);
                // With bLockThread the wait is a plain WaitOne on this thread. Otherwise the wait
                // is handed to NSSModelUtils.Wait with its infinite timeout.
                if (bLockThread)
                {
                    m_CMDReturnEvent.WaitOne();
                }
                else
                {
                    NSSModelUtils.Wait(m_CMDReturnEvent, NSSModelUtils.InfiniteTimeout);
                }
            }            

            return m_WorkingResult;
        }
        
        /// <summary>
        /// Follows the same flow, but the caller's Callback is also passed to IssueCommand2Peer.
        /// The handlers forward the reply to whatever handler they find under "UserData" in the
        /// reply data. Without bWait the reply is still forwarded, but the result stays 0 and the
        /// method returns without waiting.
        /// </summary>
        public int IssueTo(PeerMedia.PMPBCManaged Target,
            String Command,
            Dictionary<String, Object> Argument,
            PeerMedia.PBCReturnHandler Callback,
            UInt32 ExchangeID, 
            bool bWait,
            bool bLockThread)
        {
            if (Target == null) return (int)PeerMedia.ECM_ERROR.ECM_ERROR_FUNCTION_FAILED;

            m_WorkingResult = 0;
            PeerMedia.PBCReturnHandler pbcReturnHandler = null;
            if (bWait)
            {
                // This handler records the error code and forwards to the callback before it sets
                // the event, so the wait ends only after the caller's callback has returned.
                pbcReturnHandler = OnCmdReturn_NotifyTarget_Signal;
                m_CMDReturnEvent.Reset();
            }
            else
            {
                pbcReturnHandler = OnCmdReturn_NotifyTarget;
            }

            bool theResult = Target.IssueCommand2Peer(
                Command,
                Argument,
                pbcReturnHandler,
                ExchangeID,
                Callback);

            if (!theResult)
            {
                m_WorkingResult = (int)PeerMedia.ECM_ERROR.ECM_ERROR_FUNCTION_FAILED;
            }
            else if (bWait)
            {
                PMSystem.OutputDebugMessage_F("Issue cmd, {0} and wait for result", Command);
                if (bLockThread)
                {
                    m_CMDReturnEvent.WaitOne();
                }
                else
                {
                    NSSModelUtils.Wait(m_CMDReturnEvent, NSSModelUtils.InfiniteTimeout);
                }
            }

            return m_WorkingResult;
        }

        /// <summary>
        /// Issues a job and, on success, returns it through outJob. outJob is left unchanged
        /// whenever the result is non-zero. Without bWait no job event handler is registered, and 0
        /// is returned once IssueJob2Peer yields a job.
        /// </summary>
        public int IssueJobTo(PeerMedia.PMPBCManaged Target,
            String JobName,
            Dictionary<String, Object> Argument,
            ref PeerMedia.PMJobManaged outJob,
            bool bWait,
            bool bLockThread)
        {
            if (Target == null) return (int)PeerMedia.ECM_ERROR.ECM_ERROR_FUNCTION_FAILED;

            PeerMedia.PMJobManaged theJob = null;

            m_WorkingResult = 0;
            PeerMedia.JobEventHandler theRet = null;
            if (bWait) 
            {
                // We only support wait while this call back function still be executed. 
                // Otherwise we should consider to release theRet. 
                theRet = OnJobEvent;
                m_CMDReturnEvent.Reset(); 
            }
            
            theJob = Target.IssueJob2Peer(JobName, Argument, theRet);
            // A null job fails at once, before any wait, so the event is never waited on for a job
            // that was not created.
            if (theJob == null)
            {
                m_WorkingResult = (int)PeerMedia.ECM_ERROR.ECM_ERROR_FUNCTION_FAILED;
                return m_WorkingResult;
            }

            if (bWait)
            {
                PMSystem.OutputDebugMessage_F("Issue job, {0} and wait for result", JobName);
                if (bLockThread)
                {
                    m_CMDReturnEvent.WaitOne();
                }
                else
                {
                    NSSModelUtils.Wait(m_CMDReturnEvent, NSSModelUtils.InfiniteTimeout);
                }
            }

            // Only a zero result hands the job out, so a failure reported by OnJobEvent or
            // CancelWait leaves outJob as the caller passed it.
            if (m_WorkingResult == 0)
            {
                outJob = theJob;
            }

            return m_WorkingResult;
        }

        public int IssueJobTo(PeerMedia.PMPBCManaged Target,
            String JobName,
            Dictionary<String, Object> Argument,
            ref PeerMedia.PMJobManaged outJob,
            bool bWait,
            bool bLockThread,
            int TimeOutSec)
        {
            if (Target == null) return (int)PeerMedia.ECM_ERROR.ECM_ERROR_FUNCTION_FAILED;

            PeerMedia.PMJobManaged theJob = null;

            m_WorkingResult = 0;
            PeerMedia.JobEventHandler theRet = null;
            // For example, TimeOutSec 30 gives a 30-second bound. The bound applies only on the
            // NSSModelUtils.Wait path, because with bLockThread the wait has no limit.
            TimeSpan theTimeOut = TimeSpan.FromSeconds(TimeOutSec);
            if (bWait) 
            {
                // We only support wait while this call back function still be executed. 
                // Otherwise we should consider to release theRet. 
                theRet = OnJobEvent;
                m_CMDReturnEvent.Reset(); 
            }
            
            theJob = Target.IssueJob2Peer(JobName, Argument, theRet);
            if (theJob == null)
            {
                m_WorkingResult = (int)PeerMedia.ECM_ERROR.ECM_ERROR_FUNCTION_FAILED;
                return m_WorkingResult;
            }

            if (bWait)
            {
                PMSystem.OutputDebugMessage_F("Issue job, {0} and wait for result", JobName);
                if (bLockThread)
                {
                    m_CMDReturnEvent.WaitOne();
                }
                else if (!NSSModelUtils.Wait(m_CMDReturnEvent, theTimeOut))
                {
                    // A timeout counts as failure, so outJob is not set even though the job
                    // exists.
                    m_WorkingResult = (int)PeerMedia.ECM_ERROR.ECM_ERROR_FUNCTION_FAILED;
                }
            }

            if (m_WorkingResult == 0)
            {
                outJob = theJob;
            }

            return m_WorkingResult;
        }
        /// <summary>
        /// Lets another thread abort a wait. The failure code is stored before the event is set, so
        /// the woken issuer reads it as its result.
        /// </summary>
        public void CancelWait()
        {
            m_WorkingResult = (int)PeerMedia.ECM_ERROR.ECM_ERROR_FUNCTION_FAILED;
            
            m_CMDReturnEvent.Set();
        }

        /// <summary>
        /// Reply handler for the waiting command overload. A reply with no "ErrorCode" entry counts
        /// as ECM_ERROR_NONE.
        /// </summary>
        private void OnCmdReturn(Dictionary<String, Object> InData, Dictionary<String, Object> OutData)
        {
            PMSystem.OutputDebugMessage_F("cmd return");
            if (InData.ContainsKey("ErrorCode"))
            {
                m_WorkingResult = (int)InData["ErrorCode"];
            }
            else
            {
                m_WorkingResult = (int)PeerMedia.ECM_ERROR.ECM_ERROR_NONE;
            }

            // ECM_ERROR_DUPLICATED is reported to the caller as ECM_ERROR_FUNCTION_FAILED, and
            // OnJobEvent and OnCmdReturn_NotifyTarget_Signal map it the same way.
            if ((int)PeerMedia.ECM_ERROR.ECM_ERROR_DUPLICATED == m_WorkingResult)
            {
                m_WorkingResult = (int)PeerMedia.ECM_ERROR.ECM_ERROR_FUNCTION_FAILED;
            }

            m_CMDReturnEvent.Set();
        }

        private void OnJobEvent(Dictionary<String, Object> InData, Dictionary<String, Object> OutData)
        {
            if (InData.ContainsKey("ErrorCode"))
            {
                m_WorkingResult = (int)InData["ErrorCode"];
            }
            else
            {
                m_WorkingResult = (int)PeerMedia.ECM_ERROR.ECM_ERROR_NONE;
            }

            if ((int)PeerMedia.ECM_ERROR.ECM_ERROR_DUPLICATED == m_WorkingResult)
            {
                m_WorkingResult = (int)PeerMedia.ECM_ERROR.ECM_ERROR_FUNCTION_FAILED;
            }
            PMSystem.OutputDebugMessage_F("OnJobEvent - m_WorkingResult = {0}", m_WorkingResult);
            m_CMDReturnEvent.Set();
        }


        private void OnCmdReturn_NotifyTarget_Signal(Dictionary<String, Object> InData, Dictionary<String, Object> OutData)
        {
            if (InData.ContainsKey("ErrorCode"))
            {
                m_WorkingResult = (int)InData["ErrorCode"];
            }
            else
            {
                m_WorkingResult = (int)PeerMedia.ECM_ERROR.ECM_ERROR_NONE;
            }

            if ((int)PeerMedia.ECM_ERROR.ECM_ERROR_DUPLICATED == m_WorkingResult)
            {
                m_WorkingResult = (int)PeerMedia.ECM_ERROR.ECM_ERROR_FUNCTION_FAILED;
            }

            if (InData.ContainsKey("UserData"))
            {
                PeerMedia.PBCReturnHandler callback = (PeerMedia.PBCReturnHandler)InData["UserData"];
                // The "UserData" entry is removed before forwarding, so the caller's callback
                // receives the reply data without it.
                InData.Remove("UserData");
                callback(InData, OutData);
            }

            m_CMDReturnEvent.Set();
        }

        private void OnCmdReturn_NotifyTarget(Dictionary<String, Object> InData, Dictionary<String, Object> OutData)
        {
            if (InData.ContainsKey("UserData"))
            {
                PeerMedia.PBCReturnHandler callback = (PeerMedia.PBCReturnHandler)InData["UserData"];
                InData.Remove("UserData");
                callback(InData, OutData);
            }
        }
    }
}
