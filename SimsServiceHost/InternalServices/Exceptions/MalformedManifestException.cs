/*
 * Exception for a manifest that lacks a required field: it keeps only the field name and builds
 * its text each time Message is read, naming the manifest file and that field.
 */
using System;

namespace SimsServiceHost.InternalServices.Exceptions
{
    internal class MalformedManifestException : Exception
    {
        private readonly string _fieldName;

        public MalformedManifestException(string fieldName)
        {
            _fieldName = fieldName;
        }

        public override string Message
        {
            get
            {
                return string.Format("{0} does not contain filed called {1}.", "manifest.subservice", _fieldName);
            }

        }
    }
}
