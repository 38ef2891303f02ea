/*
 * Lists the two source transfer modes: local and Online.
 */
namespace SimsServiceHost.ManagementConsole.Web.Models.Configuration.Multiview
{
    public enum SourceTransferMode
    {
        local,
        Online
    }
}
