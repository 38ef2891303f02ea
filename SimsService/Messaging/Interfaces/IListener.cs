/*
 * Receives messages of type T; AddListener registers every such interface an object implements.
 */
namespace SimsService.Messaging.Interfaces
{
    public interface IListener<T>
    {
        void Receive(T message);
    }
}
