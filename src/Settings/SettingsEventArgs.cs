/*
 * Carries the object that raised a setting change and the enum value naming which setting changed,
 * both fixed at construction.
 */
using System;

namespace Agilent.ModularInstruments.Core.Settings
{
    /// <summary>
    /// Event arguments for setting change events
    /// </summary>
    public class SettingsEventArgs
        : EventArgs
    {
        /// <summary>
        /// Constructor - create new instance
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="settingId">Setting ID</param>
        public SettingsEventArgs(
            object sender,
            Enum settingId)
        {
            Sender = sender;
            SettingId = settingId;
        }

        /// <summary>
        /// Gets sender object
        /// </summary>
        public object Sender
        {
            get;
            // Private setters mean every handler of the same event sees the values passed to the
            // constructor.
            private set;
        }

        /// <summary>
        /// Gets setting ID that raised the event
        /// </summary>
        public Enum SettingId
        {
            get;
            private set;
        }
    }
}
