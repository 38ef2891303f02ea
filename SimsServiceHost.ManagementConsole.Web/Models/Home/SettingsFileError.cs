/*
 * Carries one SettingsFileStatus value to a view.
 */
using SimsServiceHost.Common.Enums;

namespace SimsServiceHost.ManagementConsole.Web.Models.Home
{    
   public class SettingsFileError
   {
        public SettingsFileStatus SettingFileError { get; set; }
    }
}
