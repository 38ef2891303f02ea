/*
 * Saves a school or deletes one by id, reporting the outcome as a ValidationResult.
 */
namespace SimsServiceHost.InternalServices
{
    using System;

    using Common.Models;
    using Common.Services.Model;

    internal interface ISchoolWriter
    {
        ValidationResult SetSchool(School school);

        ValidationResult DeleteSchool(Guid id);
    }
}
