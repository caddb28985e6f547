/*
 * Records a property of an owner type by name together with a default value, checked by reflection
 * when Register creates it. The property must exist, a non-null default must be assignable to its
 * type, and the default must convert to long, or InvalidOperationException is thrown. The
 * PropertyInfo found is kept in Property; Locked is a settable flag this class does not read.
 */
using System;
using System.Reflection;
using Agilent.ModularInstruments.Core.Utility;

namespace Agilent.ModularInstruments.Core.Module
{
    #region SoftwareLatchPropertyBacking

    /// <summary>
    ///     Description of a property to be defined by a derived class.
    /// </summary>
    public class SoftwareLatchPropertyBacking
    {
        /// <summary>
        /// Both names are required, while the default may be null; Validate runs at once, so a
        /// description that fails its checks is never returned.
        /// </summary>
        private SoftwareLatchPropertyBacking(string propertyName, Type ownerType, object defaultValue)
        {
            if (propertyName == null)
            {
                throw new ArgumentNullException("propertyName");
            }
            if (ownerType == null)
            {
                throw new ArgumentNullException("ownerType");
            }

            PropertyName = propertyName;
            OwnerType = ownerType;
            DefaultValue = defaultValue;
            Validate();
        }

        private long Validate()
        {
            // Public and non-public instance properties are searched; static ones are not.
            var propertyToBeSet = OwnerType.GetProperty(PropertyName,
                                                        BindingFlags.NonPublic | BindingFlags.Instance |
                                                        BindingFlags.Public);
            if (propertyToBeSet == null)
            {
                throw new InvalidOperationException(
                    string.Format("A Property with Name {0} is missing in type {1}", PropertyName,
                                  OwnerType));
            }
            else
            {
                Property = propertyToBeSet;
            }
            if (DefaultValue != null)
            {
                //assignableTo
                if (!propertyToBeSet.PropertyType.IsAssignableFrom(DefaultValue.GetType()))
                {
                    throw new InvalidOperationException(
                        string.Format("The Property {0} in {1} has invalid default value", PropertyName,
                                      OwnerType.FullName));
                }
            }
            // The default must convert to long: an int 5 becomes 5L, while a null default or a
            // string such as "abc" throws and is reported as this InvalidOperationException.
            try
            {
                return (long) Convert.ChangeType(DefaultValue, typeof (long));
            }
            catch
            {
                throw new InvalidOperationException(string.Format("The Property {0} in {1} has a type that cannot " +
                                                                  "be converted to Long", PropertyName,
                                                                  OwnerType.FullName));
            }
        }

        public string PropertyName { get; private set; }
        public object DefaultValue { get; private set; }
        public Type OwnerType { get; private set; }
        public PropertyInfo Property { get; set; }
        public bool Locked { get; set; }

        /// <summary>
        /// This is the only way to build one, because the constructor is private.
        /// </summary>
        public static SoftwareLatchPropertyBacking Register(string propertyName, Type ownerType, object defaultValue)
        {
            return new SoftwareLatchPropertyBacking(propertyName, ownerType, defaultValue);
        }
    }

    #endregion
}
