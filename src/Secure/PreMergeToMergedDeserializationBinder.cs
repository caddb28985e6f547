/*
 * Resolves type names during binary deserialization. Any requested name containing
 * "PersistedValues" is mapped to a type in the executing assembly whose full name also contains
 * that text. Every other request returns null.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using System.Security.Permissions;
using System.Reflection;



#pragma warning disable 1591 // do this to cover all public members
namespace Agilent.ModularInstruments.Core.Secure
{
    internal sealed class PreMergeToMergedDeserializationBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type typeToDeserialize = null;
            Assembly ayes = System.Reflection.Assembly.GetExecutingAssembly();
            string persistedValuesInterfaceName = "PersistedValues";
            if (typeName.Contains(persistedValuesInterfaceName))
            {
                var ayesTypes = ayes.GetTypes();
                    
                // The loop never breaks, so when several types match, the last one GetTypes
                // returns is the one used.
                foreach(Type ayesType in ayesTypes)
                {
                    if(ayesType.FullName.Contains(persistedValuesInterfaceName))
                    {
                        typeToDeserialize = ayesType;
                    }
                }
            }

            return typeToDeserialize;
        }
    
    }
}
