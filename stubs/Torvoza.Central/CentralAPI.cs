// Stand-in for the central platform's client (CentralAPI), which can't be had here.
// It makes no network call: it only records which task ids were handed over.
using System.Collections.Generic;

namespace Torvoza.Central
{
    public static class CentralAPI
    {
        /// <summary>
        /// 已交给中台的任务ID（仅记录，不联网）
        /// </summary>
        public static readonly List<int> ExecutedTasks = new List<int>();

        public static void ExecuteTask(int taskId)
        {
            lock (ExecutedTasks) ExecutedTasks.Add(taskId);
        }
    }
}
