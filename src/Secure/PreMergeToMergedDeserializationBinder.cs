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
            Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            string persistedValuesInterfaceName = "PersistedValues";
            if (typeName.Contains(persistedValuesInterfaceName))
            {
                var executingAssemblyTypes = executingAssembly.GetTypes();
                    
                // The loop never breaks, so when several types match, the last one GetTypes
                // returns is the one used.
                foreach(Type executingAssemblyType in executingAssemblyTypes)
                {
                    if(executingAssemblyType.FullName.Contains(persistedValuesInterfaceName))
                    {
                        typeToDeserialize = executingAssemblyType;
                    }
                }
            }

            return typeToDeserialize;
        }
    
    }
}
