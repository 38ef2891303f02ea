/*
 * User-facing validation messages, with one nested class for school entries and one for general
 * settings such as the proxy.
 */
namespace SimsServiceHost.Common.Constants
{
    public static class ValidationText
    {
        public static class School
        {
            public const string SchoolNameRequired = "The School Name field is required";
            public const string ServerNameRequired = "The Server Name field is required";
            public const string DatabaseNameRequired = "The Database Name field is required";
            public const string UsernameRequired = "The Username field is required";
            public const string PasswordRequired = "The Password field is required";

            /// <summary>
            /// Covers a password given with an empty username. DatabaseUpdateProvider.Save drops
            /// the whole group when the username is blank, so a password given alone would not be
            /// stored.
            /// </summary>
            public const string DatabaseUpdateMismatch = "Database update setting password supplied without a username";
        }

        public static class Settings
        {
            public const string ProxyServerNameRequired = "The Proxy Server Name field is required";
            public const string ProxyServerCannotBeResolved = "Cannot resolve Proxy Server IP or hostname";
            public const string ProxyPortRequired = "The Proxy Port field is required";
            /// <summary>
            /// Holds a {0} composite-format slot, so the text must go through string.Format with
            /// the upper port limit before it is shown.
            /// </summary>
            public const string ProxyPortNotInRange = "Port must be in the range 0-{0}";
            public const string ProxyUsernameRequired = "The Proxy Username field is required";
            public const string ProxyPasswordRequired = "The Proxy Password field is required";
        }
    }
}
