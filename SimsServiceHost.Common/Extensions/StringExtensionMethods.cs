/*
 * Joins a relative path onto an absolute file or web root. A trailing separator is added to the
 * root first, so the root's last segment is kept when the two URIs are combined.
 */
using System;
using System.Linq;

namespace SimsServiceHost.Common.Extensions
{
    public static class StringExtensionMethods
    {
        public static string AppendRelativeUri(this string rootPath, string relativePath)
        {
            var absoluteUri = new Uri(rootPath, UriKind.Absolute);

            if (absoluteUri.Scheme == Uri.UriSchemeFile && rootPath.Last() != '\\')
            {
                absoluteUri = new Uri(rootPath + @"\");
            }
            else if ((absoluteUri.Scheme == Uri.UriSchemeHttp || absoluteUri.Scheme == Uri.UriSchemeHttps) && rootPath.Last() != '/')
            {
                absoluteUri = new Uri(rootPath + @"/");
            }

            Uri relativeUri = new Uri(relativePath, UriKind.Relative);

            return new Uri(absoluteUri, relativeUri).OriginalString;
        }
    }
}
