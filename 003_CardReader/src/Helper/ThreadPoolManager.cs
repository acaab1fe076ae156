/*
 * Members register with AddThreadMember and receive a sequential id. LetThreadWait puts a thread
 * on its group's list until another thread calls ResumeWaitingThread or a timeout passes.
 * WaitIfWorkInProgress polls IfPoolWorkInProgress until that list no longer blocks the caller.
 * Calls with an unregistered id return at once, and LastWaiter, set on every removal, decides
 * which thread keeps waiting when several of a group wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CardReader.Helper
{
    /// <summary>
    /// Shared state that lets threads of the same group take turns: a thread adds itself to its
    /// group's waiting list, and others poll until that list clears. Its lists and dictionaries
    /// are read and changed under _Sync only.
    /// </summary>
    public static class ThreadPoolManager
    {
        private static readonly object _Sync = new object();

        public static List<int> _ExistingThreads = new List<int>();

        public static Dictionary<int, List<int>> _WaitingThreads = new Dictionary<int, List<int>>();

        public static int ThreadCount = 0;

        public static Dictionary<int, ThreadMemberInfo> _Threadmembers = new Dictionary<int, ThreadMemberInfo>();

        public static List<int> _WaitingList = new List<int>();

        public static int LastWaiter = 0;

        public static int AddThreadMember(ThreadMemberInfo memberinfo)
        {
            lock (_Sync)
            {
                // Ids count up from 0 in call order, and a group gets an empty waiting list when
                // its first member registers.
                int identifier = ThreadCount;

                _Threadmembers.Add(identifier, memberinfo);
                _ExistingThreads.Add(identifier);

                if (!_WaitingThreads.ContainsKey(memberinfo.ThreadGroup))
                {
                    _WaitingThreads.Add(memberinfo.ThreadGroup, new List<int>());
                }

                ThreadCount = identifier + 1;

                return identifier;
            }
        }

        public static void WaitIfWorkInProgress(int identifiere)
        {
            // Unregistered ids return without waiting.
            lock (_Sync) { if (!_ExistingThreads.Contains(identifiere)) return; }

            ThreadMemberInfo memberinfo = GetInfo(identifiere);

            while (IfPoolWorkInProgress(identifiere))
            {
                // Sleeps outside the lock between checks, so other threads can change the list in
                // the meantime.
                System.Threading.Thread.Sleep(memberinfo.WorkInProgressSleep);
            }
        }

        public static void ResumeWaitingThread(int identifiere)
        {
            lock (_Sync) { if (!_ExistingThreads.Contains(identifiere)) return; }
            RemoveWaitingThread(identifiere);
        }

        public static bool LetThreadWait(int identifiere)
        {
            // An unknown id counts as released at once.
            lock (_Sync) { if (!_ExistingThreads.Contains(identifiere)) return true; }

            ThreadMemberInfo memberinfo = GetInfo(identifiere);

            AddThreadWaiting(identifiere);

            // Checks every WaitingTimeSleep until WaitingTimeout, so 1000 and 100 give up to 10
            // checks. A WaitingTimeSleep of 0 never advances i, so only removal ends the loop.
            for (int i = 0; i < memberinfo.WaitingTimeout; i += memberinfo.WaitingTimeSleep)
            {
                if (!ThreadIsWaiting(identifiere))
                {
                    // Another thread removed the id through RemoveWaitingThread, for example by
                    // calling ResumeWaitingThread.
                    return true;
                }
                System.Threading.Thread.Sleep(memberinfo.WaitingTimeSleep);
            }
            // Timed out: the thread takes itself off the list and reports false.
            RemoveWaitingThread(identifiere);

            return false;
        }

        public static ThreadMemberInfo GetInfo(int identifier)
        {
            lock (_Sync)
            {
                // Throws KeyNotFoundException for an unknown id.
                return _Threadmembers[identifier];
            }
        }

        public static void AddThreadWaiting(int identifier)
        {
            lock (_Sync)
            {
                // GetInfo re-enters _Sync here, which the lock statement allows on the same
                // thread.
                ThreadMemberInfo memberinfo = GetInfo(identifier);
                // A second call adds the id again, and List.Remove takes out only one entry per
                // call.
                _WaitingThreads[memberinfo.ThreadGroup].Add(identifier);
            }
        }

        public static void RemoveWaitingThread(int identifier)
        {
            lock (_Sync)
            {
                ThreadMemberInfo memberinfo = GetInfo(identifier);
                // LastWaiter is shared across all groups.
                LastWaiter = identifier;
                _WaitingThreads[memberinfo.ThreadGroup].Remove(identifier);
            }
        }

        public static bool ThreadIsWaiting(int Identifier)
        {
            lock (_Sync)
            {
                ThreadMemberInfo memberinfo = GetInfo(Identifier);
                return (_WaitingThreads[memberinfo.ThreadGroup].Contains(Identifier));
            }
        }

        public static bool IfPoolWorkInProgress(int Identifier)
        {
            lock (_Sync)
            {
                ThreadMemberInfo memberinfo = GetInfo(Identifier);
                // With no waiters there is no work. With one waiter, every caller sees work in
                // progress. With more, only the caller equal to LastWaiter keeps waiting; for
                // example, LastWaiter 5 blocks thread 5 while thread 3 proceeds.
                int Count = _WaitingThreads[memberinfo.ThreadGroup].Count;
                if (Count == 0)
                    return false;
                else
                {
                    if (Count > 1)
                    {
                        if (LastWaiter != Identifier)
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }
        }
    }
}
