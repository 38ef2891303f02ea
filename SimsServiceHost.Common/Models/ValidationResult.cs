/*
 * Wraps a non-null sequence of validation errors; the result is valid exactly when that sequence
 * is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SimsServiceHost.Common.Models
{
    [DataContract]
    public class ValidationResult
    {
        [DataMember] private readonly IEnumerable<ValidationError> _errors;

        public ValidationResult(IEnumerable<ValidationError> errors)
        {
            if (errors == null) throw new ArgumentNullException("errors", "Validation Error collection is null");

            _errors = errors;
        }

        public bool IsValid
        {
            get
            {
                // The sequence is stored as given, not copied, so a lazy source is enumerated
                // again every time IsValid is read.
                return Errors.Any().Equals(false);
            }
        }

        public IEnumerable<ValidationError> Errors
        {
            get { return _errors; }
        }
    }
}
