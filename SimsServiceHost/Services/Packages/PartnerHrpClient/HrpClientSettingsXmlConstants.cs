/*
 * XML names for the HRP client settings: a root element name and one element name per setting,
 * covering school identifier, payroll exchange switch and cron schedule, plus FMS server, database
 * and credentials.
 */
namespace SimsServiceHost.Services.Packages.PartnerHrpClient
{
    public static class HrpClientSettingsXmlConstants
    {
        public const string Root = "HrpClientForPartner";
        public static class Elements
        {
            /// <summary>
            /// Each identifier ends in Element, but the XML text drops that suffix.
            /// </summary>
            public const string HrpSchoolIdentifierElement = "HrpSchoolIdentifier";
            public const string RunPayrollDataExchangeElement = "RunPayrollDataExchange";
            public const string CronExpressionElement = "CronExpression";
            public const string CollectPayrollFromFmsElement = "CollectPayrollFromFms";
            public const string FmsServerElement = "FmsServer";
            public const string FmsDatabaseElement = "FmsDatabase";
            public const string FmsUserElement = "FmsUser";
            public const string FmsPasswordElement = "FmsPassword";
        }
    }
}
