// Stand-in for the outside library Agilent.ModularInstruments.Utility: the Description
// attribute on enum members and the lookups between a member and its text.
using System;
using System.Reflection;

namespace Agilent.ModularInstruments.Utility
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class DescriptionAttribute : Attribute
    {
        public DescriptionAttribute(string description)
        {
            Text = description;
        }

        public string Text { get; private set; }
    }

    public static class Description
    {
        /// <summary>
        /// The Description text of an enum member, or its name where it has none.
        /// </summary>
        public static string GetAttribute(this Enum value)
        {
            string name = value.ToString();
            FieldInfo field = value.GetType().GetField(name);
            DescriptionAttribute attribute = field == null ? null : field.GetCustomAttribute<DescriptionAttribute>();
            return attribute == null ? name : attribute.Text;
        }

        /// <summary>
        /// The boxed member of enumType whose Description text is description.
        /// </summary>
        public static object FindByDescription(string description, Type enumType)
        {
            foreach (Enum value in Enum.GetValues(enumType))
            {
                if (value.GetAttribute() == description)
                    return value;
            }
            throw new ArgumentException("No " + enumType.Name + " has the description '" + description + "'");
        }
    }
}
