/*
 * Implements ILicenseProxy with fixed results and without contacting any license service.
 * Licensing reports enabled, the license path is empty and the host id is a constant string. Every
 * Validate and Remove call returns false, and every list query returns a new empty SortedList. The
 * two hardware license queries also write a warning to Trace, and Dispose and
 * RestartLicenseConnection do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Agilent.ModularInstruments.Core.License
{
    public class MockLicenseProxy : ILicenseProxy, IDisposable
    {
        public void Dispose()
        {
        }

        public void RestartLicenseConnection()
        {
        }

        public string LicensePath
        {
            get
            {
                return "";
            }
        }

        public bool LicensingEnabled
        {
            get
            {
                // Because this reports true while every Validate returns false, a caller that
                // checks both treats every feature as unlicensed.
                return true;
            }
        }


        public string HostId()
        {
            // The same string is returned on every call, whatever the machine.
            return "PCSERNO,AB12345678";
        }

        public bool Validate(string Feature, string Version)
        {
            return false;
        }
        public bool Validate(string Feature, string Version, string SerialNumber)
        {
            return false;
        }
        public bool Validate(string Feature, string Version, string SerialNumberToProgram, string ReplacementId)
        {
            return false;
        }
        public bool Remove(string Feature, string Version, string SerialNumber)
        {
            return false;
        }
        public bool Remove(string Feature, string Version, string SerialNumberToProgram, string ReplacementId)
        {
            return false;
        }

        public SortedList<string, string> InstalledSoftwareLicenses()
        {
            // Each call builds a new list, so a caller that changes it does not affect later
            // results.
            return new SortedList<string, string>();
        }

        public SortedList<string, string> InstalledHardwareUpgradeLicenses(string Model, string Feature, string ModuleId)
        {
            Trace.WriteLine("Warning: License Proxy not running");
            return new SortedList<string, string>();
        }

        public SortedList<string, string> InstalledHardwareReplacementLicenses(string Model, string ModuleId)
        {
            Trace.WriteLine("Warning: License Proxy not running");
            return new SortedList<string, string>();
        }

        public SortedList<string, string> ReadModuleAssignments(string Model)
        {
            return new SortedList<string, string>();
        }
    }
}
