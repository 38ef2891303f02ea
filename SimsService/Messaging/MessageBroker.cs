/*
 * Delivers messages within one domain in two ways: to listeners registered by their IListener<T>
 * interfaces, and to callers blocked in WaitForMessage. A published message goes to the first
 * matching waiting caller, or else is kept for a later wait, and in both cases to every listener
 * of its exact runtime type. One lock guards all shared lists, while listeners are called outside
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using SimsService.Messaging.Interfaces;

namespace SimsService.Messaging
{
    /// <summary>
    /// The messages of one side of a domain boundary: listeners by exact message type, waits, and the
    /// messages no wait has taken yet (so a wait also sees a message that came before it began).
    /// </summary>
    internal class MessageBroker : IMessaging
    {
        /// <summary>
        /// At most 100 unclaimed messages are kept; the 101st pushes out the oldest.
        /// </summary>
        private const int MaxKeptMessages = 100;

        private readonly object _sync = new object();
        /// <summary>
        /// A listener implementing IListener&lt;A&gt; and IListener&lt;B&gt; gets two entries;
        /// adding the same listener twice doubles its calls.
        /// </summary>
        private readonly List<KeyValuePair<Type, object>> _listeners = new List<KeyValuePair<Type, object>>();
        private readonly List<object> _received = new List<object>();
        private readonly List<Waiter> _waiters = new List<Waiter>();

        public void AddListener(object listener)
        {
            var messageTypes = listener.GetType().GetInterfaces()
                .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IListener<>))
                .Select(i => i.GetGenericArguments()[0]);

            lock (_sync)
            {
                foreach (var messageType in messageTypes)
                {
                    _listeners.Add(new KeyValuePair<Type, object>(messageType, listener));
                }
            }
        }

        public T WaitForMessage<T>(Action action, int timeoutMs) where T : class
        {
            return WaitForMessage<T>(message => true, action, timeoutMs);
        }

        public T WaitForMessage<T>(Func<T, bool> predicate, Action action, int timeoutMs) where T : class
        {
            var waiter = new Waiter(message => message is T typed && predicate(typed));
            lock (_sync)
            {
                var earlier = _received.FirstOrDefault(waiter.Matches);
                if (earlier != null)
                {
                    _received.Remove(earlier);
                    waiter.Message = earlier;
                }
                else
                {
                    // Registered before the action runs, so a message the action publishes is
                    // caught even when it arrives at once.
                    _waiters.Add(waiter);
                }
            }

            try
            {
                action();

                if (waiter.Message == null)
                {
                    // On time-out Wait just returns, Message stays null and the caller gets null.
                    waiter.Signal.Wait(timeoutMs);
                }
            }
            finally
            {
                lock (_sync)
                {
                    // Removal and disposal happen under the lock, and Publish sets the signal
                    // under the same lock, so it never touches a disposed event. If the action
                    // throws, a message already taken from the kept list is not put back.
                    _waiters.Remove(waiter);
                    waiter.Signal.Dispose();
                }
            }

            return (T)waiter.Message;
        }

        /// <summary>
        /// Hands a message to the first wait it matches (else keeps it for a later wait), then to every
        /// listener of its exact type, on the caller's thread.
        /// </summary>
        public void Publish(object message)
        {
            List<object> listeners;
            lock (_sync)
            {
                // Skipping waiters that already hold a message keeps each wait to one message.
                var waiter = _waiters.FirstOrDefault(w => w.Message == null && w.Matches(message));
                if (waiter != null)
                {
                    waiter.Message = message;
                    waiter.Signal.Set();
                }
                else
                {
                    _received.Add(message);
                    if (_received.Count > MaxKeptMessages)
                    {
                        _received.RemoveAt(0);
                    }
                }

                // Listeners are copied under the lock and called after it, so a slow or blocking
                // listener does not hold up other threads.
                listeners = _listeners.Where(l => l.Key == message.GetType()).Select(l => l.Value).ToList();
            }

            var receive = typeof(IListener<>).MakeGenericType(message.GetType()).GetMethod("Receive");
            foreach (var listener in listeners)
            {
                try
                {
                    receive.Invoke(listener, new[] { message });
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    // Rethrows the listener's own exception with its original stack; listeners
                    // after the failing one are not called.
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
        }

        /// <summary>
        /// One pending wait: its match test, the event set on delivery, and the delivered message.
        /// </summary>
        private class Waiter
        {
            public Waiter(Func<object, bool> matches)
            {
                Matches = matches;
                Signal = new ManualResetEventSlim();
            }

            public Func<object, bool> Matches { get; }

            public ManualResetEventSlim Signal { get; }

            public object Message { get; set; }
        }
    }
}
