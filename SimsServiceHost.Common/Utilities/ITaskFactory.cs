/*
 * Puts the starting of an action as a long-running Task behind an interface.
 */
using System;
using System.Threading.Tasks;

namespace SimsServiceHost.Common.Utilities
{
    public interface ITaskFactory
    {
        Task CreateLongRunning(Action action);
    }
}
