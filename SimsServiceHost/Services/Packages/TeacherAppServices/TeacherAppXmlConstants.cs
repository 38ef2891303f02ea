/*
 * Holds the single XML element name used for the teacher app activation key.
 */
namespace SimsServiceHost.Services.Packages.TeacherAppServices
{
    public static class TeacherAppXmlConstants
    {
        public static class Elements
        {
            public const string ActivationKey = "TeacherAppServicesActivationKey";
        }
    }
}
