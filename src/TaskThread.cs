/*
 * Runs queued TaskItems one at a time, oldest first, on a single STA background thread. AddTask
 * appends under a Mutex, and the loop takes the head under the same Mutex. The loop runs the task
 * after releasing the lock, so adding is never blocked by a running task. Start must be called
 * once after construction, and Exit aborts the thread.
 */
using System.Threading;
using System.Collections;

namespace PCPreview {
    internal class TaskThread {
        private ArrayList m_TaskList;
        private Mutex m_Mutex;
        private Thread m_Thread;

        public TaskThread() {
            m_TaskList = new ArrayList();
            m_Mutex = new Mutex();

            // STA mode is necessary for accessing iamges in memory
            m_Thread = new Thread(new ThreadStart(this.Run));
            m_Thread.SetApartmentState(ApartmentState.STA);
        }

        public void Start() {
            m_Thread.Start();
        }

        public void Exit() {
            m_Thread.Abort();
        }

        public void AddTask(TaskItem task) {
            m_Mutex.WaitOne();
            m_TaskList.Add(task);
            m_Mutex.ReleaseMutex();
        }

        private void Run() {
            while (true) {
                TaskItem task = null;

                m_Mutex.WaitOne();
                int count = m_TaskList.Count;
                if (count > 0) {
                    task = (TaskItem) m_TaskList[0];
                    m_TaskList.RemoveAt(0);
                }
                m_Mutex.ReleaseMutex();

                if (task != null) {
                    task.Run();
                }

                // Sleeps 80 ms on every pass, even after running a task, so at most one task
                // starts per 80 ms.
                Thread.Sleep(80);
            }
        }

    }

}
