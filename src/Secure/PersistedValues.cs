/*
 * Plain serializable data holder with no logic: a version string, a write count, authorized and
 * public settings dictionaries keyed by string, and a signature string.
 */
using System;
using System.Collections.Generic;
#pragma warning disable 1591

namespace Agilent.ModularInstruments.Core.Secure
{
    [Serializable, System.Reflection.Obfuscation(Exclude = true)]
    public class PersistedValues
    {
        public string mVersion;
        public long mWriteCount;
        public Dictionary<string, object> mAuthorizedSettings;
        public Dictionary<string, object> mPublicSettings;
        public string mSignature;
    }
}
#pragma warning restore 1591
