/*
 * Numbering starts at 1, so NoUI is 2, NoBad 3 and NoGood 4.
 */
namespace SimsServiceHost.InternalServices.Implementaton.DigitalSignatureHelpers
{
    internal enum UiChoice
    {
        All = 1,
        NoUI,
        NoBad,
        NoGood,
    }
}
