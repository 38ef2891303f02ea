namespace SimsService.Events
{
    public class ServiceRestartRequired
    {
        /// <summary>
        /// The folder the service is to be restarted from.
        /// </summary>
        public string Location { get; set; }
    }
}
