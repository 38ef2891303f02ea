// Stand-in for the Visual Basic runtime (Microsoft.VisualBasic.dll), which Debian's Mono lacks.
// Only the four members SSMInstallUpgradeApp calls: Information.IsNothing, Conversions.ToString, and
// ProjectData.SetProjectError / ClearProjectError, which keep the current error per thread.
using System;
using System.Globalization;

namespace Microsoft.VisualBasic
{
    public static class Information
    {
        public static bool IsNothing(object expression)
        {
            return expression == null;
        }
    }
}

namespace Microsoft.VisualBasic.CompilerServices
{
    public static class Conversions
    {
        public static string ToString(object value)
        {
            return value == null ? null : value as string ?? Convert.ToString(value, CultureInfo.CurrentCulture);
        }
    }

    public static class ProjectData
    {
        [ThreadStatic]
        private static Exception _error;

        public static void SetProjectError(Exception ex)
        {
            _error = ex;
        }

        public static void ClearProjectError()
        {
            _error = null;
        }
    }
}
