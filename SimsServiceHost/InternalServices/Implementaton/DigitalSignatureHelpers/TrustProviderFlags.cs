/*
 * Power-of-two values that can be combined with bitwise OR, for example 16 | 64 = 80; with no
 * Flags attribute, ToString on such a combination gives the number.
 */
namespace SimsServiceHost.InternalServices.Implementaton.DigitalSignatureHelpers
{
    internal enum TrustProviderFlags
    {
        UseIE4Trust = 1,
        NoIE4Chain = 2,
        NoPolicyUsage = 4,
        RevocationCheckNone = 16,
        RevocationCheckEndCert = 32,
        RevocationCheckChain = 64,
        RecovationCheckChainExcludeRoot = 128,
        Safer = 256,
        HashOnly = 512,
        UseDefaultOSVerCheck = 1024,
        LifetimeSigning = 2048,
    }
}
