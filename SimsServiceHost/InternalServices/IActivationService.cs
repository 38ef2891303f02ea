/*
 * Answers whether the item named by a fully qualified name is active.
 */
namespace SimsServiceHost.InternalServices
{
    internal interface IActivationService
    {
        bool IsActive(string fullyQualifiedName);
    }
}
