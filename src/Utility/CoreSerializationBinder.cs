/*
 * Maps the type and assembly names found in a serialized stream onto types in the assembly that is
 * running now, so data written under another build or install name can be read back. BindToType
 * rewrites an Agilent.Modular. prefix to Agilent.ModularInstruments. in both the type name and the
 * simple assembly name. If the simple assembly name then equals the running assembly's, it
 * substitutes the running assembly's full name, so that version and key are used instead of the
 * stream's. Any Agilent PersistedValues type binds straight to the local PersistedValues class,
 * and all other names are resolved with Type.GetType.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Agilent.ModularInstruments.Core.Secure;

namespace Agilent.ModularInstruments.Core.Utility
{
    /// <summary>
    /// The purpose of the CoreSerializationBinder class is to provide a mechanism that will
    /// allow Backus DSP serialized objects to be deserialized to the correct version
    /// of the .NET assembly for their namespace.  The Backus project consists of
    /// many C# projects that are all compiled into a single object for use 
    /// by finalized instrument drivers.  Currently the namespace for the object will
    /// be Agilent.ModularInstruments.xxx.  However, when you install the driver
    /// on your PC the objects are renamed so that the namespace is contracted.
    /// In addition, the name of every assembly is also going to vary.
    /// There will also be different object versions depending on the
    /// installed .NET framework.
    ///
    /// Given this backdrop, the CoreSerializationBinder class is designed to offer
    /// a mechanism for correctly deserializing objects between custom and contracted
    /// namespaces and their corresponding assemblies.  All versions are loaded into
    /// the application and the correct version for this instance of the DSP is then
    /// selected.
    /// </summary>
    public class CoreSerializationBinder : SerializationBinder
	{
        /// <summary>
        /// The purpose of the BindToType method is to return a .NET type
        /// that corresponds to the Backus DSP framework version currently
        /// installed that corresponds to the object type provided in the
        /// assemblyName and typeName parameters..
        /// </summary>
        /// <param name="assemblyName">Assembly name to be deserialized.  This may be either
        /// a custom assembly e.g. Agilent.ModularInstruments.Core  within the
        /// Backus DSP or the installed version for the Backus DSP.
        /// The method will recognize both as definite assembly names and 
        /// return the corresponding .NET type for the installed Backus DSP .NET framework.
        /// Therefore, the part of this property that will not be examined is the version
        /// information since .NET will complain about mismatched versions when the driver
        /// is installed.</param>
        /// <param name="typeName">The C# Object type to be deserialized e.g. Agilent.ModularInstruments.Common.DriverSessionBase.
        /// The method will recognize both the custom form such as that above and the installed form.</param>
        /// <returns>The method will return a .NET type that corresponds to the input parameters provided
        /// but is set for the correct .NET Backus DSP framework that is currently installed on the system</returns>
        public override Type BindToType(string assemblyName, string typeName)
		{
            string installedAssemblyName = assemblyName.Split(new char[] { ',' })[0];
            // The reference point is the assembly that holds this binder, so only names matching
            // this component are redirected to the loaded version.
            string runTimeAssemblyName = Assembly.GetExecutingAssembly().FullName;
            string runTimeComponent = runTimeAssemblyName.Split(new char[] { ',' })[0];

            string tmpAssemblyName = assemblyName;
            string tmpTypeName = typeName;

            // Rename the contracted Modular namespace of the type to the custom namespace.
            if (Regex.IsMatch(tmpTypeName, @"Agilent\.Modular\.", RegexOptions.IgnoreCase))
            {
                // The replacement is case-insensitive and covers every occurrence, including type
                // arguments inside generic type names.
                tmpTypeName = Regex.Replace(tmpTypeName, @"Agilent\.Modular\.", "Agilent.ModularInstruments.", RegexOptions.IgnoreCase);
            }

            // Rename the contracted Modular namespace to the custom namespace for the correct version.
            if (Regex.IsMatch(installedAssemblyName, @"Agilent\.Modular\.", RegexOptions.IgnoreCase))
            {
                // Only the simple name is rewritten. tmpAssemblyName still holds the stream's full
                // name and is used unless the comparison below matches.
                installedAssemblyName = Regex.Replace(installedAssemblyName, @"Agilent\.Modular\.", "Agilent.ModularInstruments.", RegexOptions.IgnoreCase); 
            }

            // Compare the custom component name to the installed component name.
            // If they are equal replace the detail that defines assembly version
            // so that we can pick up the correct assembly for any version installed.
            if (installedAssemblyName.Equals(runTimeComponent, StringComparison.CurrentCultureIgnoreCase))
            {
                // For example, a stream assembly "Agilent.Modular.Core, Version=2.0..." with a
                // running assembly "Agilent.ModularInstruments.Core, Version=3.0..." binds to the
                // running full name, so the differing version does not block the lookup.
                tmpAssemblyName = runTimeAssemblyName;
            }

            // The test runs on the rewritten type name and is anchored, so only a type named
            // PersistedValues in any Agilent namespace segment binds here.
            if (Regex.IsMatch(tmpTypeName, @"^Agilent\.[^\[\],]*\.PersistedValues$", RegexOptions.IgnoreCase))
            {
                return typeof(PersistedValues);
            }

            // Type.GetType returns null when no type matches, and that null is returned to the
            // caller unchanged.
            return Type.GetType(String.Format("{0}, {1}", tmpTypeName, tmpAssemblyName));
        }
    }
}
