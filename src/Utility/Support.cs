/*
 * Small helpers shared by the modules: assembly resolution for deserialization, log folders,
 * boolean settings and version comparison.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Agilent.ModularInstruments.Core.Utility
{
    public static class Support
    {
        /// <summary>
        /// AssemblyResolve handler: maps a contracted Agilent.Modular. name onto the
        /// Agilent.ModularInstruments. assembly already loaded under that name.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            string name = Regex.Replace(args.Name.Split(',')[0], @"Agilent\.Modular\.", "Agilent.ModularInstruments.", RegexOptions.IgnoreCase);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(assembly.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                    return assembly;
            }
            return null;
        }

        /// <summary>
        /// Returns the path of fileName in rootFolder/subDir under the user's application data,
        /// creating the folder when create is set.
        /// </summary>
        public static string CreateDirectory(bool create, string subDir, string fileName, string rootFolder)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), rootFolder, subDir ?? string.Empty);
            if (create)
                Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }

        /// <summary>
        /// True for "true", "1", "yes" and "on" in any case; false for anything else, null included.
        /// </summary>
        public static bool ParseBoolean(string value)
        {
            if (value == null)
                return false;
            switch (value.Trim().ToLowerInvariant())
            {
                case "true":
                case "1":
                case "yes":
                case "on":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Compares two dotted decimal versions after removing prefix from both: negative when
        /// version is older than required, 0 when equal, positive when newer.
        /// </summary>
        public static int CompareVersion(string prefix, string version, string required)
        {
            return CompareParts(StripPrefix(version, prefix), StripPrefix(required, prefix), 10);
        }

        /// <summary>
        /// An FPGA version may carry a name before it ("NAME_2.1.0.0"); this returns the version.
        /// </summary>
        public static string RemoveFpgaPrefix(string version)
        {
            if (version == null)
                return null;
            return version.Substring(version.LastIndexOf('_') + 1).Trim();
        }

        /// <summary>
        /// Compares two dotted hexadecimal FPGA versions, as CompareVersion does.
        /// </summary>
        public static int CompareFpgaVersion(string current, string required)
        {
            return CompareParts(RemoveFpgaPrefix(current), RemoveFpgaPrefix(required), 16);
        }

        private static string StripPrefix(string value, string prefix)
        {
            value = value.Trim();
            if (!string.IsNullOrEmpty(prefix) && value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                value = value.Substring(prefix.Length);
            return value;
        }

        private static int CompareParts(string a, string b, int numberBase)
        {
            string[] pa = a.Split('.');
            string[] pb = b.Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                long va = i < pa.Length ? Convert.ToInt64(pa[i], numberBase) : 0;
                long vb = i < pb.Length ? Convert.ToInt64(pb[i], numberBase) : 0;
                if (va != vb)
                    return va < vb ? -1 : 1;
            }
            return 0;
        }
    }
}
