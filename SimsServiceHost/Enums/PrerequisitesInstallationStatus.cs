/*
 * Outcome of installing a package's prerequisites; each value's Description attribute holds a key
 * string such as PrereqInstallationStatus_success, read through System.ComponentModel, not display
 * text.
 */
using System.ComponentModel;

namespace SimsServiceHost.Enums
{
    internal enum PrerequisitesInstallationStatus
    {
        [Description("PrereqInstallationStatus_success")]
        Success,

        [Description("PrereqInstallationStatus_partialSuccess")]
        PartialSuccess,

        [Description("PrereqInstallationStatus_failure")]
        Failure,

        [Description("PrereqInstallationStatus_invalid")]
        Invalid
    }
}
