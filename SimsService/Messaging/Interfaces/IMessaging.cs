using System;

namespace SimsService.Messaging.Interfaces
{
    public interface IMessaging
    {
        /// <summary>
        /// Registers every <see cref="IListener{T}"/> the listener implements.
        /// </summary>
        void AddListener(object listener);

        /// <summary>
        /// Runs the action and waits for a message of type T, including one received before the call.
        /// Returns null when none arrives within the time-out.
        /// </summary>
        T WaitForMessage<T>(Action action, int timeoutMs) where T : class;

        T WaitForMessage<T>(Func<T, bool> predicate, Action action, int timeoutMs) where T : class;
    }
}
