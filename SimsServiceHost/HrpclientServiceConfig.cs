/*
 * Payroll data exchange settings: a school identifier, a daily run time as hour and minutes, and
 * FMS connection details.
 */
using Newtonsoft.Json;
using SimsService.Package.Configuration.Models.JsonConverters;

internal class HrpclientServiceConfig
{
    public string HrpSchoolIdentifier { get; set; }

    public bool RunPayrollDataExchange { get; set; }

    public int RunAtHour { get; set; }

    public int RunAtMinutes { get; set; }

    public bool CollectPayrollFromFms { get; set; }

    public string FmsServer { get; set; }

    public string FmsDatabase { get; set; }

    /// <summary>
    /// The user name and password go through the Encryptor converter rather than being written as
    /// plain JSON strings.
    /// </summary>
    [JsonConverter(typeof(Encryptor))]
    public string FmsUser { get; set; }

    [JsonConverter(typeof(Encryptor))]
    public string FmsPassword { get; set; }
}
