using System;
using System.Linq;
using Newtonsoft.Json;

namespace SimsService.Messaging
{
    /// <summary>
    /// One side's door for messages from the other side of a domain boundary. Messages cross by value,
    /// as JSON with their type's name, and are rebuilt as the receiving domain's own type of that name;
    /// a message of a type the receiving domain does not know is dropped.
    /// </summary>
    internal class MessageEndpoint : MarshalByRefObject
    {
        private readonly MessageBroker _broker;

        public MessageEndpoint(MessageBroker broker)
        {
            _broker = broker;
        }

        public static void Send(MessageEndpoint target, object message)
        {
            var type = message.GetType();
            target.Deliver(type.FullName, type.Assembly.GetName().Name, JsonConvert.SerializeObject(message));
        }

        public void Deliver(string typeName, string assemblyName, string json)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var type = assemblies.Where(a => a.GetName().Name == assemblyName).Concat(assemblies)
                           .Select(a => a.GetType(typeName, false))
                           .FirstOrDefault(t => t != null)
                       ?? Type.GetType(typeName + ", " + assemblyName, false);
            if (type == null)
            {
                return;
            }

            _broker.Publish(JsonConvert.DeserializeObject(json, type));
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
