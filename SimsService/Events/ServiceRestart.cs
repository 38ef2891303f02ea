/*
 * An empty message class; only its type name crosses domains.
 */
namespace SimsService.Events
{
    public class ServiceRestart
    {
    }
}
