#region T4MVC

using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Html;
using System.Web.Routing;
using T4MVC;
#pragma warning disable 1591

namespace SimsServiceHost.ManagementConsole.Web
{
    [GeneratedCodeAttribute("T4MVC", "2.0"), DebuggerNonUserCodeAttribute()]
    internal static class T4MVCHelpers {
        // You can change the ProcessVirtualPath method to modify the path that gets returned to the client.
        private static string ProcessVirtualPathDefault(string virtualPath) {
            // The path that needs to go out is absolute from the root of the app.
            var path = VirtualPathUtility.ToAbsolute(virtualPath);
            return path;
        }
        
        public static bool IsProduction() {
            return HttpContext.Current != null && !HttpContext.Current.IsDebuggingEnabled;
        }

        public static Func<string, string> ProcessVirtualPath = ProcessVirtualPathDefault;
        public static Func<string, string> TimestampString = T4Extensions.TimestampString;   
    }
}

#pragma warning restore 1591
#endregion T4MVC
