using System;

namespace SimsService.Package.Configuration.ObscureObject.Attributes
{
    /// <summary>
    /// An obscure attribute that can be placed on a public property indicating that the value
    /// should be hidden from view 
    /// </summary>
    public class ObscureAttribute : Attribute
    {
    }
}
