using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using SimsService.Package.Configuration.ObscureObject.Attributes;
using SimsService.Package.Configuration.Models.Interfaces;

namespace SimsService.Package.Configuration.ObscureObject
{
    /// <summary>
    /// Replacing has no effect. It is hard coded
    /// </summary>
    public static class Obscure
    {
        /// <summary>
        /// Shown on the page in place of each non-empty [Obscure] string. A posted value equal to
        /// this text is taken as unchanged and restored from the stored configuration on save, so a
        /// real value equal to it is also read as unchanged.
        /// </summary>
        public const string Asterisk = "********";

        /// <summary>
        /// Recurse and set any properties with the <see cref="ObscureAttribute"/> attribute to the <see cref="Asterisk"/> string.
        /// The <see cref="Asterisk"/> is used as this is what the UI expects in this instance
        /// I have also tried null but the UI doesn't not like this.
        /// </summary>
        /// <typeparam name="T">object to obscure some properties for</typeparam>
        public static T Obj<T>(T obj)
        {
            return Obj(obj, Asterisk);
        }

        /// <summary>
        /// Recurse and set any properties with the <see cref="ObscureAttribute"/> attribute to the <see cref="Asterisk"/> string.
        /// The <see cref="Asterisk"/> is used as this is what the UI expects in this instance
        /// I have also tried null but the UI doesn't not like this.
        /// </summary>
        /// <typeparam name="T">object to obscure some properties for</typeparam>
        /// <param name="maskedValue">the string value for which to set obscured properties with a <see cref="ObscureAttribute"/> attribute</param>
        public static T Obj<T>(T obj, string maskedValue)
        {
            // Works in place on the public instance properties and returns the same object.
            foreach (var property in obj.GetType().GetProperties())
            {
                // Direct property, just try and update
                if (typeof(string).IsAssignableFrom(property.PropertyType))
                {
                    // Null and empty strings stay as they are, so the page can tell an unset
                    // secret from a set one.
                    if (property.CustomAttributes.Any(c =>
                            c.AttributeType == typeof(ObscureAttribute)) && property.GetValue(obj) != null &&
                        !string.IsNullOrEmpty((string) property.GetValue(obj)))
                    {
                        property.SetValue(obj, maskedValue);
                    }
                }
                else if (property.PropertyType.GetInterfaces().Contains(typeof(IIdentifier)))
                {
                    // Nested IIdentifier objects are masked recursively and must not be null.
                    var val = property.GetValue(obj);
                    if (val == null)
                    {
                        throw new Exception($"Not initialised object type: {property.PropertyType}");
                    }

                    Obj(val, maskedValue);
                }

                // Check to see if value is an IEnumerable/IList
                if (typeof(IList).IsAssignableFrom(property.PropertyType))
                {
                    // Neither the list nor any of its elements may be null. Elements of any type
                    // are masked recursively.
                    foreach (var element in (IList) property.GetValue(obj, null))
                    {
                        Obj(element, maskedValue);
                    }
                }
            }

            return obj;
        }

        /// <summary>
        /// Compare classes with the <see cref="Asterisk"/> and first try and reset the updated obsecured string value, with the unmodified value
        /// Then try and get a de-obscured value.
        /// </summary>
        public static void RestoreUnmodifiedObsecuredFields(object unmodifiedObject, object updatedObsecureObject)
        {
            RestoreUnmodifiedObsecuredFields(unmodifiedObject, updatedObsecureObject, Asterisk);
        }

        /// <summary>
        /// Compare classes with the <see cref="maskedValue"/> and first try and reset the updated obsecured string value, with the unmodified value
        /// Then try and get a de-obscured value.
        /// </summary>
        /// <param name="maskedValue">masking value</param>
        public static void RestoreUnmodifiedObsecuredFields(object unmodifiedObject, object updatedObsecureObject, string maskedValue)
        {
            // Visits only the properties that can hold a mask: [Obscure] ones, IIdentifier objects
            // and lists.
            var properties = updatedObsecureObject.GetType().GetProperties().Where(p =>
                p.CustomAttributes.Any(c => c.AttributeType == typeof(ObscureAttribute)) ||
                p.PropertyType.GetInterfaces().Contains(typeof(IIdentifier)) ||
                typeof(IList).IsAssignableFrom(p.PropertyType));

            foreach (var property in properties)
            {
                // Direct property, just try and update
                if (typeof(string).IsAssignableFrom(property.PropertyType))
                {
                    // Direct properties of string type that have an Obscure attribute
                    if ((string) property.GetValue(updatedObsecureObject) == maskedValue)
                    {
                        // Looked up by name, since the stored object's type may differ from the
                        // updated one.
                        string passwordValue = null;
                        // Check existing properties of an existing config
                        // Found an unmodified obfuscated string passed, see if we can find the string in the currently loaded instance. 
                        var pInfo = unmodifiedObject.GetType().GetProperties()
                            .FirstOrDefault(info => info.Name == property.Name);
                        if (pInfo != null)
                        {
                            passwordValue = pInfo.GetValue(unmodifiedObject) as string;
                        }

                        // Not found
                        if (passwordValue == null)
                        {
                            // Doesn't seem to be found because of UI config was deleted. Check the passed new loaded config instead.
                            var passedProperty = ((dynamic) unmodifiedObject)[property.Name];

                            if (passedProperty != null)
                            {
                                passwordValue = passedProperty.ToString();
                            }
                        }

                        // Unmodified value found to reset
                        if (passwordValue != null)
                        {
                            property.SetValue(updatedObsecureObject, passwordValue);
                        }
                    }
                }
                // Nested object/class with IIdentifier interface
                else if (typeof(IIdentifier).IsAssignableFrom(property.PropertyType))
                {
                    // Nested IIdentifier objects are paired by property name and restored
                    // recursively.
                    var unmodifiedProperty =
                        unmodifiedObject.GetType().GetProperty(property.Name);
                    RestoreUnmodifiedObsecuredFields(unmodifiedProperty.GetValue(unmodifiedObject),
                        property.GetValue(updatedObsecureObject), maskedValue);
                }

                // Check for nested list, such as Schools. Do not check the param nested.
                if (typeof(IList).IsAssignableFrom(property.PropertyType))
                {
                    var pInfo = unmodifiedObject.GetType().GetProperties()
                        .FirstOrDefault(info => info.Name == property.Name);

                    // Without a matching property, the stored list is read by name through an
                    // indexer, as on untyped JSON.
                    IList source = pInfo != null
                        ? (IList) pInfo.GetValue(unmodifiedObject)
                        : ((dynamic) unmodifiedObject)[property.Name];

                    if (source != null && source.Count > 0)
                    {
                        var updatedList = (IList) property.GetValue(updatedObsecureObject);

                        // The element type is taken from the list type's first generic argument.
                        // Arrays and non-generic lists have none, so they are skipped.
                        if (updatedList != null && updatedList.Count > 0 &&
                            typeof(IIdentifier).IsAssignableFrom(updatedList.GetType().GetGenericArguments().FirstOrDefault()))
                        {
                            var sourceItems = source.Cast<IIdentifier>();

                            foreach (var secureItem in updatedList.Cast<IIdentifier>())
                            {
                                // Items are paired by Uid, not by position. An item with no stored
                                // match, such as a newly added one, keeps what was posted,
                                // including a mask.
                                var itemInSourceList = sourceItems.FirstOrDefault(d => d.Uid == secureItem.Uid);
                                if (itemInSourceList != null)
                                {
                                    RestoreUnmodifiedObsecuredFields(itemInSourceList, secureItem, maskedValue);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
