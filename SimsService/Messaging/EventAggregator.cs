using SimsService.Messaging.Interfaces;

namespace SimsService.Messaging
{
    /// <summary>
    /// The messages of this AppDomain: <see cref="Messaging"/> receives what the runner that created this
    /// domain sends it, <see cref="SendMessage"/> sends to that runner.
    /// </summary>
    public static class EventAggregator
    {
        private static readonly MessageBroker Broker = new MessageBroker();
        private static volatile MessageEndpoint _parent;

        public static IMessaging Messaging
        {
            get { return Broker; }
        }

        /// <summary>
        /// Sends a message to the runner that created this domain (nothing happens in a domain no runner created).
        /// </summary>
        public static void SendMessage(object message)
        {
            var parent = _parent;
            if (parent != null)
            {
                MessageEndpoint.Send(parent, message);
            }
        }

        internal static MessageEndpoint ConnectTo(MessageEndpoint parent)
        {
            _parent = parent;
            return new MessageEndpoint(Broker);
        }
    }
}
