/*
 * Runs an action as a long-running task, hinting the scheduler to give it a dedicated thread.
 */
using System;
using System.Threading.Tasks;

namespace SimsServiceHost.Common.Utilities.Implementation
{
    class TaskFactoryWrapper : ITaskFactory
    {
        public Task CreateLongRunning(Action action)
        {
            return Task.Factory.StartNew(action, TaskCreationOptions.LongRunning);
        }
    }
}
