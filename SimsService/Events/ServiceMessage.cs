namespace SimsService.Events
{
    public class ServiceMessage
    {
        public string Category { get; set; }

        /// <summary>
        /// The message body, as JSON.
        /// </summary>
        public string Message { get; set; }
    }
}
