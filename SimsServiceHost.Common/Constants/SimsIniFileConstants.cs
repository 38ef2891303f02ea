/*
 * Name of a second INI file, plus one section and the key read from it.
 */
namespace SimsServiceHost.Common.Constants
{
    public static class SimsIniFileConstants
    {
        public const string FileName = "SIMS.INI";
        public const string SetupSection = "Setup";
        public const string SimsDotNetDirectoryKey = "SIMSDotNetDirectory";
    }
}
