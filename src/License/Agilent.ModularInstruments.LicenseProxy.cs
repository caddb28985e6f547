/*
 * Defines the feature-licensing contract a module driver queries. It reports where licenses are
 * kept and whether licensing is on, and it checks or removes a feature at a version, either for
 * the host or for a given module serial number. It also lists installed software, hardware-upgrade
 * and replacement licenses as sorted string maps. The proxy holds a connection that
 * RestartLicenseConnection restarts, and because it is IDisposable, its owner must dispose it when
 * finished.
 */
using System;
using System.Collections.Generic;

namespace Agilent.ModularInstruments.Core.License
{
    /// <summary>
    /// This is the interface to the ModularExpress License Server.
    /// The "ModuleExpress License Server" (MELS) is not an Agilent License Server. It is actually a custom
    /// solution for handling Feature licensing. It's really just Feature Licensing. Nowhere else are licenses
    /// applied for the different variations of Modules.
    /// </summary>
    public interface ILicenseProxy : IDisposable
    {
        #region Properties
        string LicensePath { get; }
        bool LicensingEnabled { get; }
        #endregion

        #region Methods
        void RestartLicenseConnection();
        string HostId();

        /// <summary>
        /// Validate comes in three levels of detail: feature and version alone, those plus a module
        /// serial number, or those plus a serial number to program and a ReplacementId. The bool
        /// result is the only outcome returned.
        /// </summary>
        bool Validate(string Feature, string Version);
        bool Validate(string Feature, string Version, string SerialNumber);
        bool Validate(string Feature, string Version, string SerialNumberToProgram, string ReplacementId);

        /// <summary>
        /// Remove has no feature-and-version-only form, so every removal names a serial number. Its
        /// two overloads match the two longer Validate overloads, one adding a ReplacementId.
        /// </summary>
        bool Remove(string Feature, string Version, string SerialNumber);
        bool Remove(string Feature, string Version, string SerialNumberToProgram, string ReplacementId);
        #endregion

        #region License Display
        /// <summary>
        /// List of the features, as determined by the license server, that are loaded on the system.
        /// The feature list is all supported features as determined by the license server with zero
        /// used counts.
        /// </summary>
        /// <returns>SortedList of Feature and DefaultModule</returns>
        System.Collections.Generic.SortedList<string, string> InstalledSoftwareLicenses();

        /// <summary>
        /// List of the hardware upgrade licenses installed on a module
        /// </summary>
        /// <returns>Sorted list of the SNLs, module assignments, and License Server Message</returns>
        System.Collections.Generic.SortedList<string, string> InstalledHardwareUpgradeLicenses(string Model, string Feature, string ModuleId);

        /// <summary>
        /// List of the Replacement IDs that have been modified
        /// </summary>
        /// <returns>Sorted list of the SNLs, module assignments, and License Server Message</returns>
        System.Collections.Generic.SortedList<string, string> InstalledHardwareReplacementLicenses(string Model, string ModuleId);

        /// <summary>
        /// List of all the known Replacement IDs supported on a particular module with its module assignments 
        /// or in their default settings if they haven't been assigned.
        /// </summary>
        /// <returns>Sorted list of the SNLs, module assignments, and License Server Message.</returns>
        System.Collections.Generic.SortedList<string, string> ReadModuleAssignments(string Model);
        #endregion
    }
}
