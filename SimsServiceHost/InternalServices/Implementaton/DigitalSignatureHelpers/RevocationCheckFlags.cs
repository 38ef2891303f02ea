/*
 * Revocation checking choices: none (0) or across the whole chain (1).
 */
namespace SimsServiceHost.InternalServices.Implementaton.DigitalSignatureHelpers
{
    internal enum RevocationCheckFlags
    {
        None,
        WholeChain,
    }
}
