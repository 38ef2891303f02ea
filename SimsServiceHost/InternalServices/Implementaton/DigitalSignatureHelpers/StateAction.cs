/*
 * Implicit values 0 to 4 follow declaration order, so reordering the members changes them.
 */
namespace SimsServiceHost.InternalServices.Implementaton.DigitalSignatureHelpers
{
    internal enum StateAction
    {
        Ignore,
        Verify,
        Close,
        AutoCache,
        AutoCacheFlush,
    }
}
