/*
 * Checks that TaskThread runs queued TaskItems, whether added before or after Start, one at a
 * time, in queue order, on a single thread other than the test's, and runs none after Exit. Each
 * RecordTask records its thread, start time and whether another task was running, then appends
 * itself to a shared log under a lock.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace PCPreview.Tests {
    public class TaskThreadTests {
        private class RecordTask : TaskItem {
            private readonly List<RecordTask> m_Log;
            private readonly Stopwatch m_Clock;
            /// <summary>
            /// Static, so shared by every RecordTask; a value above 1 on entry to Run means another
            /// task is still running.
            /// </summary>
            private static int s_Running = 0;

            public RecordTask(List<RecordTask> log, Stopwatch clock) {
                m_Log = log;
                m_Clock = clock;
            }

            public int m_ThreadId;
            public long m_StartedAt;
            public bool m_Overlapped;

            public override void Run() {
                m_Overlapped = Interlocked.Increment(ref s_Running) > 1;
                m_ThreadId = Thread.CurrentThread.ManagedThreadId;
                m_StartedAt = m_Clock.ElapsedMilliseconds;
                // Keeps each task running long enough that a concurrent task would see the counter
                // above 1.
                Thread.Sleep(20);
                lock (m_Log) {
                    m_Log.Add(this);
                }
                Interlocked.Decrement(ref s_Running);
            }
        }

        [Fact]
        public void RunsQueuedTasksOneAtATimeInOrderOnItsOwnThreadUntilExit() {
            List<RecordTask> log = new List<RecordTask>();
            Stopwatch clock = Stopwatch.StartNew();
            TaskThread taskThread = new TaskThread();
            RecordTask[] tasks = new RecordTask[4];
            for (int i = 0; i < tasks.Length; i++) {
                tasks[i] = new RecordTask(log, clock);
            }

            taskThread.AddTask(tasks[0]);
            taskThread.AddTask(tasks[1]);
            taskThread.Start();
            taskThread.AddTask(tasks[2]);
            // The five-second limit ends the wait even if fewer than three tasks ever run.
            while (clock.ElapsedMilliseconds < 5000 && Count(log) < 3) {
                Thread.Sleep(10);
            }
            taskThread.Exit();

            Assert.Equal(new[] { tasks[0], tasks[1], tasks[2] }, log);
            for (int i = 0; i < 3; i++) {
                Assert.False(tasks[i].m_Overlapped);
                Assert.Equal(tasks[0].m_ThreadId, tasks[i].m_ThreadId);
            }
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, tasks[0].m_ThreadId);
            // One task a pass, with an 80 ms pause after each.
            Assert.True(tasks[1].m_StartedAt - tasks[0].m_StartedAt >= 90);

            // A task queued after Exit must not run, so after 400 ms the log still holds three
            // entries.
            taskThread.AddTask(tasks[3]);
            Thread.Sleep(400);
            Assert.Equal(3, Count(log));
        }

        private static int Count(List<RecordTask> log) {
            // Uses the same lock as Run, because the task thread writes the list.
            lock (log) {
                return log.Count;
            }
        }
    }
}
