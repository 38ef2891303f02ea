namespace SimsService.Package.Configuration.Models.Interfaces
{
    /// <summary>
    /// An item of a configuration that obscured values are matched on
    /// </summary>
    public interface IIdentifier
    {
        /// <summary>
        /// List items are paired by this value when masked fields are restored, so it must be
        /// unique within a list.
        /// </summary>
        string Uid { get; set; }
    }
}
