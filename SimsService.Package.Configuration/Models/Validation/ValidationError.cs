/*
 * One failed rule: the property it concerns and its message.
 */
namespace SimsService.Package.Configuration.Models.Validation
{
    public class ValidationError
    {
        public string PropertyName { get; set; }

        public string ErrorMessage { get; set; }
    }
}
