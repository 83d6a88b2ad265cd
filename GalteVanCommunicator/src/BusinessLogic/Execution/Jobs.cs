/*
 * Tracks named background tasks so shutdown can wait for them with a time limit and report the
 * ones still running. Add stores each task under its Id and attaches OnTaskFinished, which logs
 * faults and removes the entry. WaitStoppingAsync sets the stopping flag; after that, new tasks
 * are refused and finished ones are no longer removed. One lock guards both the dictionary and the
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.BusinessLogic.Execution
{
    public class Jobs
    {
        const int WAIT_TIMEOUT_MS = 2000;
        private readonly ILogger m_logger;
        private readonly Dictionary<int, (string Name, Task Task)> m_tasks;
        private readonly object m_stoppingSynchronizer;
        private bool m_stopping;

        public Jobs(ILogger<Jobs> logger)
        {
            m_logger = logger;
            m_tasks = new Dictionary<int, (string Name, Task Task)>(20);
            m_stoppingSynchronizer = new object();
            m_stopping = false;
        }

        public void Add(string nameToDebug, Task task)
        {
            if (task == null)
                return;
            lock (m_stoppingSynchronizer)
            {
                if (m_stopping)
                {
                    m_logger.LogError("A background task started after application stopping");
                    return;
                }

                // Keyed by Task.Id, so adding the same task again replaces its name. Its second
                // continuation then finds no entry to remove.
                m_tasks[task.Id] = (nameToDebug, task);
            }
            // The continuation is attached outside the lock; for a task that has already completed
            // it still runs, scheduled right away.
            task.ContinueWith(OnTaskFinished);
        }

        public async Task WaitStoppingAsync(int timeoutMs = WAIT_TIMEOUT_MS)
        {
            try
            {
                Task[] waitingTasks;
                string[] waitingTaskNames;
                lock (m_stoppingSynchronizer)
                {
                    m_stopping = true;
                    var tasks = m_tasks.Values.ToArray();
                    waitingTasks = tasks.Select(i => i.Task).ToArray();
                    waitingTaskNames = tasks.Select(i => i.Name).ToArray();
                }
                Task tasksWaiter = Task.WhenAll(waitingTasks);
                // Waits for whichever comes first: all tasks finishing or the timeout. Tasks are
                // not cancelled. With an empty dictionary, WhenAll is already complete and the
                // method returns at once.
                await Task.WhenAny(tasksWaiter, Task.Delay(timeoutMs)).ConfigureAwait(false);
                if (tasksWaiter.IsCompleted)
                    return;
                // Counts every unfinished task but lists each name once: three unfinished tasks
                // named "A", "A" and "B" log 3 tasks not finished: "A", "B".
                int count = 0;
                StringBuilder sb = null;
                HashSet<string> names = new HashSet<string>();
                for (int i = 0; i < waitingTasks.Length; i++)
                {
                    if (!waitingTasks[i].IsCompleted)
                    {
                        count++;
                        string name = waitingTaskNames[i];
                        if (!names.Contains(name))
                        {
                            names.Add(name);
                            if (sb == null)
                                sb = new StringBuilder(1024);
                            else
                                sb.Append(", ");
                            sb.Append('"').Append(name).Append('"');
                        }
                    }
                }
                if (count == 1)
                    m_logger.LogError("a task not finished: " + sb);
                else if (count > 1)
                    m_logger.LogError($"{count} tasks not finished: {sb}");
            }
            catch (Exception ex)
            {
                m_logger.LogError(ex, "Failed to wait background tasks to stop");
            }
        }

        private void OnTaskFinished(Task task)
        {
            if (task.IsFaulted)
                m_logger.LogError(task.Exception, "Failed a background task.");

            Task taskToWait;
            string taskName;
            lock (m_stoppingSynchronizer)
            {
                // After stopping, entries stay in place, so a fault is logged only by the check
                // above.
                if (m_stopping)
                    return;
                else
                {
                    m_tasks.Remove(task.Id, out var taskNameAndTask);
                    taskToWait = taskNameAndTask.Task;
                    taskName = taskNameAndTask.Name;
                }
            }
            // taskToWait is null when the Id was not found, which skips this log.
            if (taskToWait?.IsFaulted == true)
                m_logger.LogError(taskToWait.Exception, "Failed a background task: " + taskName);
        }
    }
}
