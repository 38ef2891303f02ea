/*
 * Two contexts, Execute and Install, with implicit values 0 and 1.
 */
namespace SimsServiceHost.InternalServices.Implementaton.DigitalSignatureHelpers
{
    internal enum UIContext
    {
        Execute,
        Install
    }
}
