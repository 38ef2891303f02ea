namespace SimsService.Package.Configuration.Events
{
    /// <summary>
    /// Event for the configuration app to annouce a configurations file saved to disk
    /// </summary>
    public class ConfigurationSavedEvent
    {
        /// <summary>
        /// Full path to file saved to disk
        /// </summary>
        public string FullyQualifiedName { get; set; }
    }
}
