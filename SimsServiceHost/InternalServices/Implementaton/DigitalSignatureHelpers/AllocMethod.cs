/*
 * Two native memory allocation kinds, HGlobal and CoTaskMem, for the signature helpers.
 */
namespace SimsServiceHost.InternalServices.Implementaton.DigitalSignatureHelpers
{
    internal enum AllocMethod
    {
        HGlobal,
        CoTaskMem,
    }
}
