/*
 * Licensing outcomes; the two licensed values differ by whether the version matches.
 */
namespace SimsServiceHost.Enums
{
    internal enum LicenseType
    {
        NotLicensed,
        LicensedWithIncorrectSimsVersion,
        LicensedWithCorrectSimsVersion
    }
}
