/*
 * A message whose name WaitForServiceToStart compares with a loader's names.
 */
namespace SimsService.Events
{
    public class ServiceStarted
    {
        public string ActivatorTypeName { get; set; }
    }
}
