/*
 * Contract for loading and saving the database update credentials held in the settings file.
 */
using SimsServiceHost.Common.Models;

namespace SimsServiceHost.Common.DatabaseUpdate
{
    public interface IDatabaseUpdateProvider
    {
        DatabaseUpdateSettings Get();
        ValidationResult Save(DatabaseUpdateSettings databaseUpdateSettings);
    }
}
