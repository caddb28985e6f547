/*
 * Holds an instrument's nonvolatile settings as two dictionaries, authorized and public, and
 * checks an MD5 signature over them. They are loaded from a scrambled, gzip-compressed
 * BinaryFormatter image. Callers stage edits through the Pending properties and the Add, Delete,
 * AddOption and RemoveOption methods, which touch only pending copies; the plain properties read
 * the committed values in mValues. Write runs ToBytes, which limits the changed authorized keys by
 * write type, checks an authorization code derived from the pending settings, and applies the
 * passphrase rule for user writes. It then commits the pending sets, raises the write count,
 * re-signs, encodes, and hands the bytes to the writer delegate. Subclasses give options their
 * names, masks and linking rules through the virtual members.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;
using System.Globalization;
using System.Security.Cryptography;
using System.IO.Compression;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Utility.Log;

using Agilent.ModularInstruments.Core.License;
using Agilent.ModularInstruments.ServiceUtility;

namespace Agilent.ModularInstruments.Core.Secure
{
    /// <summary>
    /// In the base class no option has meaning: OptionName and OptionMask throw, and the option
    /// hooks do nothing or report no bits, so a subclass must supply them before any option work
    /// succeeds.
    /// </summary>
    public class SecureSettings : ISecureSettings
    {
        /// <summary>
        /// Receives the encoded image built by ToBytes; it may be null, and Write then only commits
        /// the new values in memory.
        /// </summary>
        public delegate void NonvolatileWrite(Byte[] data);
        /// <summary>
        /// Called once by the constructor that takes it, after loading, so it can read the loaded
        /// settings when choosing the license model name.
        /// </summary>
        public delegate string LicenseModelDelegate(SecureSettings ss);

        /// <summary>
        /// Each constant is a dictionary key. UNIQUE_ID_KEY and the keys from
        /// MANUFACTURING_NUMBER_KEY down belong to the authorized set, whose changes
        /// VerifyChangeScope limits by write type; the keys between them belong to the public set,
        /// which no scope check examines.
        /// </summary>
        protected const string UNIQUE_ID_KEY = "UniqueID";
        protected const string ASSET_NUMBER_KEY = "AssetNumber";
        protected const string SYSTEM_IDENTIFICATION_KEY = "SystemIdentification";
        protected const string PASSPHRASE_KEY = "Passphrase";
        protected const string MODULE_CAL_INTERVAL_KEY = "ModuleCalInterval";
        protected const string INSTRUMENT_CAL_INTERVAL_KEY = "InstrumentCalInterval";
        protected const string ENABLE_MODULE_CAL_WARNING_KEY = "EnableModuleCalWarnings";
        protected const string ENABLE_INSTRUMENT_CAL_WARNING_KEY = "EnableInstrumentCalWarnings";
        protected const string ENABLE_PERIODIC_CAL_KEY = "EnablePeriodicCal";
        protected const string CAL_DUE_REMINDER = "CalDueReminder";
        protected const string MANUFACTURING_NUMBER_KEY = "ManufacturingNumber";
        protected const string SERIAL_NUMBER_KEY = "SerialNumber";
        protected const string OPTION_099_KEY = "Option099";
        protected const string HARDWARE_OPTIONS_KEY = "Hardware";
        protected const string CAL_VERIFICATION_KEY = "Verification";
        protected const string CAL_ADJUSTMENT_KEY = "Adjustment";
        protected const string MODULE_ADJUST_DATE_KEY = "ModuleAdjustDate";
        protected const string MODULE_VERIFY_DATE_KEY = "ModuleVerifyDate";

        /// <summary>
        /// Exact formats tried first when parsing dates, read with the current culture; for example
        /// "3/5/2021 14:05" fits the second one. When none fit, parsing falls back to looser rules.
        /// </summary>
        public static readonly string[] DATETIME_FORMATS = new string[] { "M/d/yyyy HH:mm:ss", "M/d/yyyy HH:mm", "M/d/yyyy", "M-d-yyyy HH:mm:ss", "M-d-yyyy HH:mm", "M-d-yyyy" };
        /// <summary>
        /// Text that ParseDate turns into null; FormatDate gives an empty string for null, not this
        /// text.
        /// </summary>
        public const string DATETIME_UNKNOWN = "unknown";
        /// <summary>
        /// Text stored as a DateTime with zero ticks, which FormatDate turns back into this same
        /// text, so it round-trips.
        /// </summary>
        public const string DATETIME_NOT_APPLICABLE = "n/a";

        /// <summary>
        /// Written into mVersion on every commit and passed as the version argument to every
        /// license check.
        /// </summary>
        public const string NONVOLATILE_SETTINGS_VERSION = "1.0";

        /// <summary>
        /// Committed state: version, write count, both dictionaries and the signature over them. It
        /// changes only when loading or resetting, in DowngradeOptions, and in ToBytes.
        /// </summary>
        protected PersistedValues mValues;
        /// <summary>
        /// Set only by the seven-argument constructor; lets Validate also accept the older
        /// signature form.
        /// </summary>
        protected readonly bool mApogeeCompatible;
        /// <summary>
        /// The constructors that take no unique id keep this initial value.
        /// </summary>
        protected readonly ulong mUniqueId = 2989L;
        /// <summary>
        /// Result of the last signature check; ForceDefaults clears it, while ToBytes and the
        /// simulation setup set it directly.
        /// </summary>
        protected bool mIsValid;
        protected readonly ILogger mLogger = LogManager.RootLogger;
        /// <summary>
        /// Staged edits. Clear rebuilds both as copies of the committed dictionaries, and nothing
        /// here is persisted until ToBytes swaps them in.
        /// </summary>
        protected Dictionary<string, object> mPendingAuthorizedSettings;
        protected Dictionary<string, object> mPendingPublicSettings;
        protected readonly NonvolatileWrite mNonvolatileWrite;
        /// <summary>
        /// Used for every license check made during a LicenseKeyChange write.
        /// </summary>
        protected readonly ILicenseProxy mLicenseProxy;
        protected readonly string mModelName;
        /// <summary>
        /// Prefix of every license key name, joined to the feature or option name with an
        /// underscore.
        /// </summary>
        protected readonly string mLicenseModelName;


        /// <summary>
        /// Starts from empty defaults: no settings, IsValid false and write count zero, with
        /// mUniqueId at its initial value.
        /// </summary>
        public SecureSettings(NonvolatileWrite writer, String modelName, String licenseModelName, ILicenseProxy licenseProxy)
        {
            mNonvolatileWrite = writer;
            mModelName = modelName;
            mLicenseModelName = licenseModelName;
            mLicenseProxy = licenseProxy;

            mValues = new PersistedValues();

            ForceDefaults();
        }

        /// <summary>
        /// Simulation setup: no writer, a license model name equal to the model name, and settings
        /// filled in by ConfigureForSimulation.
        /// </summary>
        public SecureSettings(string serialNumber, String modelName, ILicenseProxy licenseProxy)
        {
            mModelName = modelName;
            mLicenseModelName = modelName;
            mLicenseProxy = licenseProxy;

            ConfigureForSimulation(serialNumber);
        }

        /// <summary>
        /// Builds a valid-looking settings set from the digits of the model name. For a model name
        /// "X123B" the digits are "123", so the default serial number is "US00000123" and the
        /// manufacturing number is "0000000123". PadLeft never cuts, so a longer digit run gives
        /// longer values.
        /// </summary>
        internal void ConfigureForSimulation(string requestedSerialNumber)
        {
            String numeric = Regex.Replace(ModelName, @"[^0-9]", String.Empty);
            String serialNumber = (String.IsNullOrEmpty(requestedSerialNumber)) ? "US" + numeric.PadLeft(8, '0') : requestedSerialNumber;
            String manufacturingNumber = numeric.PadLeft(10, '0');

            mValues = new PersistedValues();

            mValues.mAuthorizedSettings = new Dictionary<string, Object>();
            mValues.mPublicSettings = new Dictionary<string, Object>();

            // Uses mUniqueId as initialized, because this path never receives a unique id.
            mValues.mAuthorizedSettings[UNIQUE_ID_KEY] = mUniqueId;
            mValues.mAuthorizedSettings[MANUFACTURING_NUMBER_KEY] = manufacturingNumber;
            mValues.mAuthorizedSettings[SERIAL_NUMBER_KEY] = serialNumber;
            mValues.mAuthorizedSettings[OPTION_099_KEY] = false;
            mValues.mAuthorizedSettings[HARDWARE_OPTIONS_KEY] = DefaultHardwareOptions;

            mValues.mVersion = NONVOLATILE_SETTINGS_VERSION;
            mValues.mWriteCount = 1;

            // Builds the pending copies from the values just written, so nothing starts out as a
            // change.
            Clear();

            // The signature stays empty and is not checked on this path; IsValid is set to true
            // directly.
            mValues.mSignature = String.Empty;
            mIsValid = true;
        }

        /// <summary>
        /// Same as the full constructor with mApogeeCompatible false.
        /// </summary>
        public SecureSettings(byte[] state, ulong uniqueId, NonvolatileWrite writer, string modelName, string licenseModelName, ILicenseProxy licenseProxy)
            : this(state, uniqueId, writer, modelName, licenseModelName, licenseProxy, false)
        {
        }

        /// <summary>
        /// Loads with an empty license model name, then asks the callback for the name once loading
        /// is done; with a null callback the name stays empty.
        /// </summary>
        public SecureSettings(byte[] state, ulong uniqueId, NonvolatileWrite writer, string modelName, LicenseModelDelegate getLicenseModelName, ILicenseProxy licenseProxy)
            : this(state, uniqueId, writer, modelName, String.Empty, licenseProxy, false)
        {
            if (getLicenseModelName != null)
            {
                mLicenseModelName = getLicenseModelName(this);
            }
        }

        /// <summary>
        /// When apogeeCompatible is true, settings signed with the older signature algorithm
        /// are also accepted when the settings are restored.
        /// </summary>
        public SecureSettings(byte[] state, ulong uniqueId, NonvolatileWrite writer, string modelName, string licenseModelName, ILicenseProxy licenseProxy, bool apogeeCompatible)
        {
            // Loads a saved image. Every failure below, from a zero unique id to a bad signature
            // or an unreadable image, ends in the outer catch, which logs it and falls back to
            // empty defaults with IsValid false.
            mApogeeCompatible = apogeeCompatible;
            mUniqueId = uniqueId;
            mNonvolatileWrite = writer;
            mModelName = modelName;
            mLicenseModelName = licenseModelName;
            mLicenseProxy = licenseProxy;

            try
            {
                // Hooked only while loading; the finally block removes it on every path, including
                // the early return for empty state.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Support.ResolveAssembly);

                if (uniqueId == 0)
                {
                    throw new Exception("Invalid 'unique id' (0)");
                }

                // An empty image is treated as having no settings at all. A null state fails on
                // Length and reaches the outer catch instead.
                if (state.Length == 0)
                {
                    mLogger.LogAppend(new LoggingEvent(LogLevel.Error, "Serialized settings state is empty - forcing defaults."));
                    mValues = new PersistedValues();
                    ForceDefaults();
                    return;
                }

                // Works in place on the caller's array. Scramble XORs a fixed stream, so applying
                // it again restores the bytes; after a successful first attempt the array holds
                // the unscrambled image.
                Scramble(state);

                MemoryStream s = new MemoryStream(state);
                BinaryFormatter deserializer = new BinaryFormatter();
                deserializer.Binder = new CoreSerializationBinder();

                // Only this binder, the last one assigned, is in effect for the Deserialize calls
                // that follow.
                deserializer.Binder = new PreMergeToMergedDeserializationBinder();
                try
                {
                    // Reading one byte is a probe: data that is not gzip makes the read throw,
                    // which moves on to the next attempt. When a byte comes out, the stream is
                    // rebuilt from the start so deserialization sees the whole decompressed image.
                    GZipStream stream = new GZipStream(s, CompressionMode.Decompress);
                    if (stream.ReadByte() != -1)
                    {
                        s.Seek(0L, SeekOrigin.Begin);
                        stream = new GZipStream(s, CompressionMode.Decompress);
                    }
                    mValues = (PersistedValues)deserializer.Deserialize(stream);
                }
                catch (Exception e)
                {
                    mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, String.Format("{0}: Deserialize Attempt #1: {1}", mModelName, e.Message)));
                    try
                    {
                        // Second attempt: the second Scramble restores the caller's original
                        // bytes, which are then read as plain gzip.
                        Scramble(state);
                        s = new MemoryStream(state);
                        GZipStream stream = new GZipStream(s, CompressionMode.Decompress);
                        if (stream.ReadByte() != -1)
                        {
                            s.Seek(0L, SeekOrigin.Begin);
                            stream = new GZipStream(s, CompressionMode.Decompress);
                        }
                        mValues = (PersistedValues)deserializer.Deserialize(stream);
                    }
                    catch (Exception es2)
                    {
                        mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, String.Format("{0}: Deserialize Attempt #2: {1}", mModelName, es2.Message)));

                        // Last attempt reads the same restored bytes with no decompression; if
                        // this also throws, the outer catch forces defaults.
                        s.Seek(0L, SeekOrigin.Begin);
                        mValues = (PersistedValues)deserializer.Deserialize(s);
                    }
                }
                
                // An image that stores a unique id must carry this object's id as a ulong; an
                // image without an id entry passes this step.
                if (mValues.mAuthorizedSettings.ContainsKey(UNIQUE_ID_KEY))
                {
                    Object value = mValues.mAuthorizedSettings[UNIQUE_ID_KEY];
                    if ((!(value is ulong)) || (((ulong)value) != mUniqueId))
                    {
                        throw new Exception(String.Format("Invalid unique id ({0}), expected {1}", mUniqueId, value));
                    }
                }

                // The pending sets must be rebuilt from the loaded values before anything reads
                // them. Validate then compares the stored signature with one computed over
                // mValues.
                Clear();
                Validate();
                if (!IsValid)
                {
                    throw new Exception(String.Format("Invalid nonvolatile settings. Signatures: {0}, {1}", mValues.mSignature, ComputeSignature()));
                }

                // A subclass may adjust the pending hardware options here. The pending value then
                // replaces the loaded one in mValues; because this happens after Validate, IsValid
                // reflects the image as it was stored.
                ForceValidHardwareOptions();
                if (mPendingAuthorizedSettings.ContainsKey(HARDWARE_OPTIONS_KEY))
                {
                    mValues.mAuthorizedSettings[HARDWARE_OPTIONS_KEY] = mPendingAuthorizedSettings[HARDWARE_OPTIONS_KEY];
                }
            }
            catch (Exception e)
            {
                // Any failure above ends here with fresh empty values, and ForceDefaults leaves
                // IsValid false.
                mLogger.LogAppend(new LoggingEvent(LogLevel.Error, String.Format("{0}: Deserialization failed - forcing defaults. {1}", mModelName, e.Message)));
                mValues = new PersistedValues();
                ForceDefaults();
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(Support.ResolveAssembly);
            }
        }

        public bool IsValid
        {
            get
            {
                return mIsValid;
            }
        }

        public ulong UniqueId
        {
            get
            {
                return mUniqueId;
            }
        }

        public string ModelName
        {
            get
            {
                return mModelName;
            }
        }

        /// <summary>
        /// Set by DowngradeOptions after it alters the committed options. Write throws while it is
        /// true, so those in-memory changes never reach the writer.
        /// </summary>
        public bool ReadOnly
        {
            get;
            protected set;
        }

        /// <summary>
        /// Applies option names split on '|' or '/', such as "A|B", directly to the committed
        /// hardware options rather than the pending ones. Names that OptionMask rejects or maps to
        /// zero are skipped, and no exception leaves the method.
        /// </summary>
        public void DowngradeOptions(string value)
        {
            try
            {
                if (!String.IsNullOrEmpty(value))
                {
                    char[] delimiter = { '|', '/' };
                    string[] split = value.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string s in split)
                    {
                        try
                        {
                            long option = OptionMask(s);
                            if (option == 0L)
                            {
                                continue;
                            }
                            //Bit not used to determine duplicate, or bit not supporting any duplicates
                            if (((DuplicateOptionsMask(-1L) & option) == 0L) && (DuplicateOptionsMask(option) == 0L))
                            {
                                // Clears the bit when it is set: with HardwareOptions 0b0110 and
                                // option 0b0010 the result is 0b0100. The pending options are then
                                // synced to the new committed value.
                                if ((HardwareOptions & option) != 0)
                                {
                                    mValues.mAuthorizedSettings[HARDWARE_OPTIONS_KEY] = HardwareOptions & ~option;
                                    PendingHardwareOptions = HardwareOptions;
                                    ReadOnly = true;
                                }
                                continue;
                            }

                            //Does upgrade possibly conflict with duplicate options
                            if ((DuplicateOptionsMask(HardwareOptions) & option) == 0L)
                            {
                                // The name changes nothing when its bit is not among those
                                // DuplicateOptionsMask reports for the current options.
                                continue;
                            }

                            //Remove any conflicting option
                            for (long opt = 1; opt != 0; opt <<= 1)
                            {
                                // Walks all 64 bit positions from the lowest; the shift turns opt
                                // to zero after the sign bit, which ends the loop. The first set
                                // bit whose removal takes the option out of the linked mask is
                                // replaced by the option, and the loop stops.
                                if (((HardwareOptions & opt) != 0) && ((DuplicateOptionsMask(HardwareOptions & ~opt) & option) == 0))
                                {
                                    mValues.mAuthorizedSettings[HARDWARE_OPTIONS_KEY] = (HardwareOptions & ~opt) | option;
                                    PendingHardwareOptions = HardwareOptions;
                                    ReadOnly = true;
                                    break;
                                }
                            }
                        }
                        catch
                        {
                            //Ignore unrecognized options
                        }
                    }
                }
            }
            catch
            {
                //Override model specification is not permitted to abort construction
            }
        }

        /// <summary>
        /// Resets both committed and pending sets to empty. mValues must already exist, so the
        /// callers in this class create a new PersistedValues first. The pending unique id makes
        /// the id part of the next written image.
        /// </summary>
        public void ForceDefaults()
        {
            mValues.mAuthorizedSettings = new Dictionary<string, object>();
            mValues.mPublicSettings = new Dictionary<string, object>();

            mPendingAuthorizedSettings = new Dictionary<string, object>();
            mPendingPublicSettings = new Dictionary<string, object>();

            mIsValid = false;
            mValues.mWriteCount = 0L;
            mValues.mVersion = NONVOLATILE_SETTINGS_VERSION;
            mValues.mSignature = String.Empty;

            mPendingAuthorizedSettings[UNIQUE_ID_KEY] = mUniqueId;
        }

        /// <summary>
        /// Hook run near the end of loading and before every Seed computation; a subclass can
        /// correct the pending hardware options here. The base does nothing.
        /// </summary>
        protected virtual void ForceValidHardwareOptions()
        {
        }

        /// <summary>
        /// Returns the bits a subclass links to the given options. DowngradeOptions,
        /// VerifyCapability and the default prerequisite mask all use it, and DowngradeOptions
        /// passes -1 to ask for every linked bit. The base links none.
        /// </summary>
        protected virtual long DuplicateOptionsMask(long options)
        {
            return 0L;
        }

        /// <summary>
        /// Called at the end of every Clear, so subclass tracking of staged prerequisites resets
        /// along with the pending sets.
        /// </summary>
        protected virtual void ClearPendingPrerequisite()
        {
        }

        /// <summary>
        /// Called by AddOption before the mask changes, so it runs even when OptionMask then
        /// throws.
        /// </summary>
        protected virtual void AddToPendingPrerequisites(String option)
        {
        }

        /// <summary>
        /// Called by RemoveOption before the mask changes, in the same way.
        /// </summary>
        protected virtual void RemovePendingPrerequisites(String option)
        {
        }

        /// <summary>
        /// Bits whose licenses VerifyHardwareOptionLicenses requires before an option can be added;
        /// by default these are the bits DuplicateOptionsMask links.
        /// </summary>
        protected virtual long PrerequisiteOptionsMask(long options)
        {
            return DuplicateOptionsMask(options);
        }

        /// <summary>
        /// License names accepted for an option; by default only the option's own name.
        /// </summary>
        protected virtual List<string> GetAliasOptions(string option)
        {
            return new List<string> { option };
        }

        /// <summary>
        /// Compares mValues.mSignature with a freshly computed signature and stores the result in
        /// IsValid. Only committed values are covered; pending edits never affect it.
        /// </summary>
        public bool Validate()
        {
            // When Apogee compatibility is enabled, the older signature algorithm is accepted as well
            bool verified = ComputeSignature().Equals(mValues.mSignature);
            if (!verified && mApogeeCompatible)
            {
                // The older form differs only in hashing the stream's whole internal buffer, as
                // ComputeSignature(bool) shows.
                verified = ComputeSignature(false).Equals(mValues.mSignature);
            }

            mIsValid = verified;
            return mIsValid;
        }

        /// <summary>
        /// Raised once per successful ToBytes; zero after defaults and one after the simulation
        /// setup.
        /// </summary>
        public long WriteCount
        {
            get
            {
                return mValues.mWriteCount;
            }
        }

        public string Version
        {
            get
            {
                return mValues.mVersion;
            }
        }

        /// <summary>
        /// Hex MD5 of the serialized pending authorized settings, computed after the subclass hook
        /// has had a chance to adjust them. Every authorization code starts from it, so any staged
        /// authorized edit changes the code the caller must supply.
        /// </summary>
        public string Seed
        {
            get
            {
                ForceValidHardwareOptions();
                return ComputeSignature(GetPendingAuthorizedSettings());
            }
        }

        /// <summary>
        /// Drops all staged edits by copying the committed dictionaries again.
        /// </summary>
        public void Clear()
        {
            mPendingAuthorizedSettings = new Dictionary<string, object>(mValues.mAuthorizedSettings);
            mPendingPublicSettings = new Dictionary<string, object>(mValues.mPublicSettings);

            // The dictionary copy is shallow, so the cal lists are copied as well. Without this,
            // editing a pending list would also edit the committed one, and GetChanges would see
            // no difference.
            if (mPendingAuthorizedSettings.ContainsKey(CAL_ADJUSTMENT_KEY))
            {
                mPendingAuthorizedSettings[CAL_ADJUSTMENT_KEY] = new List<String>((List<String>)mPendingAuthorizedSettings[CAL_ADJUSTMENT_KEY]);
            }

            if (mPendingAuthorizedSettings.ContainsKey(CAL_VERIFICATION_KEY))
            {
                mPendingAuthorizedSettings[CAL_VERIFICATION_KEY] = new List<String>((List<String>)mPendingAuthorizedSettings[CAL_VERIFICATION_KEY]);
            }
            // Ensures the pending set has the id even after a load that stored none, so the next
            // written image carries it.
            if (!mPendingAuthorizedSettings.ContainsKey(UNIQUE_ID_KEY))
            {
                mPendingAuthorizedSettings[UNIQUE_ID_KEY] = mUniqueId;
            }

            ClearPendingPrerequisite();
        }

        /// <summary>
        /// A failed check in ToBytes commits nothing. Once the checks pass, ToBytes commits the
        /// pending sets in memory before the writer runs, so a writer that throws still leaves the
        /// new values in place.
        /// </summary>
        public void Write(SecureWriteType type, string authorization)
        {
            if (ReadOnly)
            {
                throw new InternalApplicationException("Settings are marked 'Read Only'");
            }
            try
            {
                byte[] data = this.ToBytes(type, authorization);
                if (mNonvolatileWrite != null)
                {
                    mNonvolatileWrite(data);
                }

            }
            catch (COMException)
            {
                // COM errors pass through with their own codes; any other exception becomes a
                // general-failure COM error that keeps only the message.
                throw;
            }
            catch (Exception e)
            {
                throw new COMException(e.Message, (int)ErrorCode.CORE_GENERAL_FAILURE);
            }
        }

        /// <summary>
        /// Committed value, or an empty string when absent; a stored value that is not a string
        /// reads as null.
        /// </summary>
        public string AssetNumber
        {
            get
            {
                if (!mValues.mPublicSettings.ContainsKey(ASSET_NUMBER_KEY))
                {
                    return String.Empty;
                }
                return mValues.mPublicSettings[ASSET_NUMBER_KEY] as String;
            }
        }

        /// <summary>
        /// Every pending getter follows one rule: the staged value when one exists, otherwise the
        /// committed getter's value along with its default.
        /// </summary>
        public string PendingAssetNumber
        {
            get
            {
                if (!mPendingPublicSettings.ContainsKey(ASSET_NUMBER_KEY))
                {
                    return AssetNumber;
                }
                return mPendingPublicSettings[ASSET_NUMBER_KEY] as String;
            }
            set
            {
                // At most 32 characters. A null value throws a NullReferenceException here rather
                // than a COM error.
                if (value.Length > 32)
                {
                    throw new COMException("AssetNumber must be <= 32 characters", (int)ErrorCode.INVALID_VALUE);
                }
                mPendingPublicSettings[ASSET_NUMBER_KEY] = value;
            }
        }

        public string SystemIdentification
        {
            get
            {
                if (!mValues.mPublicSettings.ContainsKey(SYSTEM_IDENTIFICATION_KEY))
                {
                    return String.Empty;
                }
                return mValues.mPublicSettings[SYSTEM_IDENTIFICATION_KEY] as String;
            }
        }

        public string PendingSystemIdentification
        {
            get
            {
                if (!mPendingPublicSettings.ContainsKey(SYSTEM_IDENTIFICATION_KEY))
                {
                    return SystemIdentification;
                }
                return mPendingPublicSettings[SYSTEM_IDENTIFICATION_KEY] as String;
            }
            set
            {
                // Same 32-character limit as the asset number.
                if (value.Length > 32)
                {
                    throw new COMException("SystemIdentification must be <= 32 characters", (int)ErrorCode.INVALID_VALUE);
                }
                mPendingPublicSettings[SYSTEM_IDENTIFICATION_KEY] = value;
            }
        }

        /// <summary>
        /// In a user write, VerifyPassphrase compares this committed value with the authorization
        /// argument.
        /// </summary>
        public string Passphrase
        {
            get
            {
                if (!mValues.mPublicSettings.ContainsKey(PASSPHRASE_KEY))
                {
                    return String.Empty;
                }
                return mValues.mPublicSettings[PASSPHRASE_KEY] as String;
            }
        }

        public string PendingPassphrase
        {
            get
            {
                if (!mPendingPublicSettings.ContainsKey(PASSPHRASE_KEY))
                {
                    return Passphrase;
                }
                return mPendingPublicSettings[PASSPHRASE_KEY] as String;
            }
            set
            {
                // Same 32-character limit; the new passphrase takes effect for checks only after
                // it is committed.
                if (value.Length > 32)
                {
                    throw new COMException("Passphrase must be <= 32 characters", (int)ErrorCode.INVALID_VALUE);
                }
                mPendingPublicSettings[PASSPHRASE_KEY] = value;
            }
        }

        /// <summary>
        /// Defaults to 365 when absent; a stored value that is not a boxed int makes the cast
        /// throw.
        /// </summary>
        public int ModuleCalInterval
        {
            get
            {
                if (!mValues.mPublicSettings.ContainsKey(MODULE_CAL_INTERVAL_KEY))
                {
                    return 365;
                }
                return (int)mValues.mPublicSettings[MODULE_CAL_INTERVAL_KEY];
            }
        }

        public int PendingModuleCalInterval
        {
            get
            {
                if (!mPendingPublicSettings.ContainsKey(MODULE_CAL_INTERVAL_KEY))
                {
                    return ModuleCalInterval;
                }
                return (int)mPendingPublicSettings[MODULE_CAL_INTERVAL_KEY];
            }
            set
            {
                // Accepts 1 through 10000 inclusive.
                if ((value < 1) || (value > 10000))
                {
                    throw new COMException(String.Format("ModuleCalInterval ({0}) out of range ({1}-{2})", value, 1, 10000), (int)ErrorCode.INVALID_VALUE);
                }
                mPendingPublicSettings[MODULE_CAL_INTERVAL_KEY] = value;
            }
        }

        public int InstrumentCalInterval
        {
            get
            {
                if (!mValues.mPublicSettings.ContainsKey(INSTRUMENT_CAL_INTERVAL_KEY))
                {
                    return 365;
                }
                return (int)mValues.mPublicSettings[INSTRUMENT_CAL_INTERVAL_KEY];
            }
        }

        public int PendingInstrumentCalInterval
        {
            get
            {
                if (!mPendingPublicSettings.ContainsKey(INSTRUMENT_CAL_INTERVAL_KEY))
                {
                    return InstrumentCalInterval;
                }
                return (int)mPendingPublicSettings[INSTRUMENT_CAL_INTERVAL_KEY];
            }
            set
            {
                // Accepts 1 through 10000 inclusive, like the module interval.
                if ((value < 1) || (value > 10000))
                {
                    throw new COMException(String.Format("InstrumentCalInterval ({0}) out of range ({1}-{2})", value, 1, 10000), (int)ErrorCode.INVALID_VALUE);
                }
                mPendingPublicSettings[INSTRUMENT_CAL_INTERVAL_KEY] = value;
            }
        }

        /// <summary>
        /// Defaults to 30 when absent.
        /// </summary>
        public int CalDueReminder
        {
            get
            {
                if (!mValues.mPublicSettings.ContainsKey(CAL_DUE_REMINDER))
                {
                    return 30;
                }
                return (int)mValues.mPublicSettings[CAL_DUE_REMINDER];
            }
        }

        public int PendingCalDueReminder
        {
            get
            {
                if (!mPendingPublicSettings.ContainsKey(CAL_DUE_REMINDER))
                {
                    return CalDueReminder;
                }
                return (int)mPendingPublicSettings[CAL_DUE_REMINDER];
            }
            set
            {
                // Accepts 0 through 1000 inclusive, so unlike the intervals zero is allowed.
                if ((value < 0) || (value > 1000))
                {
                    throw new COMException(String.Format("CalDueReminder ({0}) out of range ({1}-{2})", value, 0, 1000), (int)ErrorCode.INVALID_VALUE);
                }
                mPendingPublicSettings[CAL_DUE_REMINDER] = value;
            }
        }

        /// <summary>
        /// False when absent; the two warning flags below behave the same way.
        /// </summary>
        public bool EnablePeriodicCal
        {
            get
            {
                if (!mValues.mPublicSettings.ContainsKey(ENABLE_PERIODIC_CAL_KEY))
                {
                    return false;
                }
                return (bool)mValues.mPublicSettings[ENABLE_PERIODIC_CAL_KEY];
            }
        }

        public bool PendingEnablePeriodicCal
        {
            get
            {
                if (!mPendingPublicSettings.ContainsKey(ENABLE_PERIODIC_CAL_KEY))
                {
                    return EnablePeriodicCal;
                }
                return (bool)mPendingPublicSettings[ENABLE_PERIODIC_CAL_KEY];
            }
            set
            {
                mPendingPublicSettings[ENABLE_PERIODIC_CAL_KEY] = value;
            }
        }

        public bool EnableModuleCalWarnings
        {
            get
            {
                if (!mValues.mPublicSettings.ContainsKey(ENABLE_MODULE_CAL_WARNING_KEY))
                {
                    return false;
                }
                return (bool)mValues.mPublicSettings[ENABLE_MODULE_CAL_WARNING_KEY];
            }
        }

        public bool PendingEnableModuleCalWarnings
        {
            get
            {
                if (!mPendingPublicSettings.ContainsKey(ENABLE_MODULE_CAL_WARNING_KEY))
                {
                    return EnableModuleCalWarnings;
                }
                return (bool)mPendingPublicSettings[ENABLE_MODULE_CAL_WARNING_KEY];
            }
            set
            {
                mPendingPublicSettings[ENABLE_MODULE_CAL_WARNING_KEY] = value;
            }
        }

        public bool EnableInstrumentCalWarnings
        {
            get
            {
                if (!mValues.mPublicSettings.ContainsKey(ENABLE_INSTRUMENT_CAL_WARNING_KEY))
                {
                    return false;
                }
                return (bool)mValues.mPublicSettings[ENABLE_INSTRUMENT_CAL_WARNING_KEY];
            }
        }

        public bool PendingEnableInstrumentCalWarnings
        {
            get
            {
                if (!mPendingPublicSettings.ContainsKey(ENABLE_INSTRUMENT_CAL_WARNING_KEY))
                {
                    return EnableInstrumentCalWarnings;
                }
                return (bool)mPendingPublicSettings[ENABLE_INSTRUMENT_CAL_WARNING_KEY];
            }
            set
            {
                mPendingPublicSettings[ENABLE_INSTRUMENT_CAL_WARNING_KEY] = value;
            }
        }

        public string LicenseModelName
        {
            get
            {
                return mLicenseModelName;
            }
        }

        /// <summary>
        /// Falls back to a fixed ten-digit placeholder when absent.
        /// </summary>
        public string ManufacturingNumber
        {
            get
            {
                if (!mValues.mAuthorizedSettings.ContainsKey(MANUFACTURING_NUMBER_KEY))
                {
                    return "1234567890";
                }

                return mValues.mAuthorizedSettings[MANUFACTURING_NUMBER_KEY] as String;
            }
        }

        public string PendingManufacturingNumber
        {
            get
            {
                if (!mPendingAuthorizedSettings.ContainsKey(MANUFACTURING_NUMBER_KEY))
                {
                    return ManufacturingNumber;
                }
                return mPendingAuthorizedSettings[MANUFACTURING_NUMBER_KEY] as String;
            }
            set
            {
                // Requires ten characters: a digit or an uppercase letter, then nine digits.
                // "A123456789" passes, while "a123456789" and "A12345678" fail.
                if ((10 != value.Length) || !Regex.IsMatch(value, @"^([A-Z]|[0-9])[0-9]{9}$"))
                {
                    throw new COMException("ManufacturingNumber must be 10 numeric digits or an uppercase letter and 9 numeric digits", (int)ErrorCode.INVALID_VALUE);
                }
                mPendingAuthorizedSettings[MANUFACTURING_NUMBER_KEY] = value;
            }
        }

        /// <summary>
        /// Falls back to a fixed placeholder when absent.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                if (!mValues.mAuthorizedSettings.ContainsKey(SERIAL_NUMBER_KEY))
                {
                    return "MY00000000";
                }
                return mValues.mAuthorizedSettings[SERIAL_NUMBER_KEY] as String;
            }
        }

        /// <summary>
        /// True only when a string is stored; the placeholder from SerialNumber never counts.
        /// </summary>
        public bool SerialNumberValid
        {
            get
            {
                string sn = mValues.mAuthorizedSettings.ContainsKey(SERIAL_NUMBER_KEY) ? mValues.mAuthorizedSettings[SERIAL_NUMBER_KEY] as String : null;

                return (null != sn);
            }
        }

        public string PendingSerialNumber
        {
            get
            {
                if (!mPendingAuthorizedSettings.ContainsKey(SERIAL_NUMBER_KEY))
                {
                    return SerialNumber;
                }
                return mPendingAuthorizedSettings[SERIAL_NUMBER_KEY] as String;
            }
            set
            {
                String s = value;
                // Accepts two uppercase letters and eight digits ("US12345678"), eleven digits, or
                // a value equal to the committed or pending manufacturing number, which may be ten
                // digits or begin with a letter.
                if (!Regex.IsMatch(s, "^(([A-Z]{2}[0-9]{8})|([0-9]{11}))$") &&
                    (s != ManufacturingNumber && s != PendingManufacturingNumber))
                {
                    throw new COMException("SerialNumber must be 2 uppercase letters followed by 8 numeric digits or 11 numeric digits", (int)ErrorCode.INVALID_VALUE);
                }
                mPendingAuthorizedSettings[SERIAL_NUMBER_KEY] = value;
            }
        }

        /// <summary>
        /// Options restored by PendingHardwareOptionsReset and by a license write that changes the
        /// serial number, and reported when nothing is stored; zero in the base.
        /// </summary>
        protected virtual long BaseHardwareOptions
        {
            get
            {
                return 0L;
            }
        }

        /// <summary>
        /// Options stored by the simulation setup; zero in the base.
        /// </summary>
        protected virtual long DefaultHardwareOptions
        {
            get
            {
                return 0L;
            }
        }

        /// <summary>
        /// Bit mask of enabled options in the committed set; the cast needs a boxed long.
        /// </summary>
        public long HardwareOptions
        {
            get
            {
                if (!mValues.mAuthorizedSettings.ContainsKey(HARDWARE_OPTIONS_KEY))
                {
                    return BaseHardwareOptions;
                }
                return (long)mValues.mAuthorizedSettings[HARDWARE_OPTIONS_KEY];
            }
        }

        /// <summary>
        /// The setter stores any value without checks; AddOption, RemoveOption and the reset all go
        /// through it.
        /// </summary>
        public long PendingHardwareOptions
        {
            get
            {
                if (!mPendingAuthorizedSettings.ContainsKey(HARDWARE_OPTIONS_KEY))
                {
                    return HardwareOptions;
                }
                return (long)mPendingAuthorizedSettings[HARDWARE_OPTIONS_KEY];
            }
            set
            {
                mPendingAuthorizedSettings[HARDWARE_OPTIONS_KEY] = value;
            }
        }

        /// <summary>
        /// Stages the base options, dropping any staged additions and removals.
        /// </summary>
        public void PendingHardwareOptionsReset()
        {
            PendingHardwareOptions = BaseHardwareOptions;
        }

        /// <summary>
        /// Sets the option's bit in the pending mask. The prerequisite hook runs before OptionMask,
        /// so it has already seen the name when OptionMask rejects it.
        /// </summary>
        public void AddOption(string name)
        {
            AddToPendingPrerequisites(name);
            PendingHardwareOptions = PendingHardwareOptions | OptionMask(name);
        }

        /// <summary>
        /// Clears the option's bit in the pending mask, with the same hook order as AddOption.
        /// </summary>
        public void RemoveOption(string name)
        {
            RemovePendingPrerequisites(name);
            PendingHardwareOptions = PendingHardwareOptions & ~OptionMask(name);
        }

        /// <summary>
        /// False when absent.
        /// </summary>
        public bool Option099
        {
            get
            {
                if (!mValues.mAuthorizedSettings.ContainsKey(OPTION_099_KEY))
                {
                    return false;
                }
                return (bool)mValues.mAuthorizedSettings[OPTION_099_KEY];
            }
        }

        public bool PendingOption099
        {
            get
            {
                if (!mPendingAuthorizedSettings.ContainsKey(OPTION_099_KEY))
                {
                    return Option099;
                }
                return (bool)mPendingAuthorizedSettings[OPTION_099_KEY];
            }
            set
            {
                mPendingAuthorizedSettings[OPTION_099_KEY] = value;
            }
        }

        /// <summary>
        /// Returns the committed list object itself rather than a copy, or a new empty list when
        /// absent.
        /// </summary>
        List<String> VerificationInformationList
        {
            get
            {
                if (!mValues.mAuthorizedSettings.ContainsKey(CAL_VERIFICATION_KEY))
                {
                    return new List<String>();
                }
                return (List<String>)mValues.mAuthorizedSettings[CAL_VERIFICATION_KEY];
            }
        }

        /// <summary>
        /// Joins entries with '\n' and drops the last separator: ["a","b"] gives "a\nb", and an
        /// empty list gives an empty string.
        /// </summary>
        public string VerificationInformation
        {
            get
            {
                List<String> list = VerificationInformationList;
                StringBuilder sb = new StringBuilder();
                foreach (String item in list)
                {
                    sb.Append(item).Append('\n');
                }
                if (sb.Length > 0)
                {
                    sb.Length -= 1;
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// On first use, places a copy of the committed list in the pending set so later edits stay
        /// pending. GetChanges compares list contents, so a copy that was never edited does not
        /// count as a change.
        /// </summary>
        List<String> PendingVerificationInformationList
        {
            get
            {
                if (mPendingAuthorizedSettings.ContainsKey(CAL_VERIFICATION_KEY))
                {
                    return (List<String>)mPendingAuthorizedSettings[CAL_VERIFICATION_KEY];
                }
                List<String> list = new List<string>(VerificationInformationList);
                mPendingAuthorizedSettings[CAL_VERIFICATION_KEY] = list;
                return list;
            }
        }

        /// <summary>
        /// Checks run in order: length 1 to 256, a date in the first comma field, fewer than ten
        /// existing entries, and no existing entry ending with the same Cal ID text.
        /// </summary>
        public void AddPendingVerificationInformation(String value)
        {
            if ((String.IsNullOrEmpty(value)) || (value.Length > 256))
            {
                throw new COMException("Validation entry must be <= 256 characters", (int)ErrorCode.INVALID_VALUE);
            }
            if (!IsValidDateFormat(value))
            {
                throw new COMException("Validation entry must begin with a DateTime", (int)ErrorCode.INVALID_VALUE);
            }
            List<String> list = PendingVerificationInformationList;
            if (list.Count >= 10)
            {
                throw new COMException("Maximum (10) validation entries exceeded", (int)ErrorCode.INVALID_VALUE);
            }
            // The id is the whole text after the matched comma, so "1/2/2020,ABCDEF0123,ok" and
            // "3/4/2021,ABCDEF0123,ok" clash because the second ends with "ABCDEF0123,ok".
            String id = ExtractCalId(value);
            foreach (String s in list)
            {
                if (s.EndsWith(id))
                {
                    throw new COMException(String.Format("Duplicate Cal ID, '{0}', in validation list", id), (int)ErrorCode.INVALID_VALUE);
                }
            }
            list.Add(value);
        }

        /// <summary>
        /// Removes the first exact match. Reading the list stages a copy even when the value is
        /// missing and the call throws.
        /// </summary>
        public void DeletePendingVerificationInformation(String value)
        {
            List<String> list = PendingVerificationInformationList;
            if (!list.Contains(value))
            {
                throw new COMException("Invalid verification entry, not deleted", (int)ErrorCode.INVALID_VALUE);
            }
            list.Remove(value);
        }

        /// <summary>
        /// Committed list object itself, or a new empty list when absent.
        /// </summary>
        List<String> AdjustmentInformationList
        {
            get
            {
                if (!mValues.mAuthorizedSettings.ContainsKey(CAL_ADJUSTMENT_KEY))
                {
                    return new List<String>();
                }
                return (List<String>)mValues.mAuthorizedSettings[CAL_ADJUSTMENT_KEY];
            }
        }

        public string AdjustmentInformation
        {
            get
            {
                List<String> list = AdjustmentInformationList;
                StringBuilder sb = new StringBuilder();
                foreach (String item in list)
                {
                    sb.Append(item).Append('\n');
                }
                if (sb.Length > 0)
                {
                    sb.Length -= 1;
                }
                return sb.ToString();
            }
        }
        List<String> PendingAdjustmentInformationList
        {
            get
            {
                if (mPendingAuthorizedSettings.ContainsKey(CAL_ADJUSTMENT_KEY))
                {
                    return (List<String>)mPendingAuthorizedSettings[CAL_ADJUSTMENT_KEY];
                }
                List<String> list = new List<string>(AdjustmentInformationList);
                mPendingAuthorizedSettings[CAL_ADJUSTMENT_KEY] = list;
                return list;
            }
        }

        /// <summary>
        /// Same checks as verification entries, but with no Cal ID duplicate check.
        /// </summary>
        public void AddPendingAdjustmentInformation(String value)
        {
            if ((String.IsNullOrEmpty(value)) || (value.Length > 256))
            {
                throw new COMException("Adjustment entry must be <= 256 characters", (int)ErrorCode.INVALID_VALUE);
            }
            if (!IsValidDateFormat(value))
            {
                throw new COMException("Adjustment entry must begin with a DateTime", (int)ErrorCode.INVALID_VALUE);
            }
            List<String> list = PendingAdjustmentInformationList;
            if (list.Count >= 10)
            {
                throw new COMException("Maximum (10) adjustment entries exceeded", (int)ErrorCode.INVALID_VALUE);
            }

            list.Add(value);
        }

        /// <summary>
        /// Removes the first exact match, staging a copy of the list first, as in the verification
        /// delete.
        /// </summary>
        public void DeletePendingAdjustmentInformation(String value)
        {
            List<String> list = PendingAdjustmentInformationList;
            if (!list.Contains(value))
            {
                throw new COMException("Invalid adjustment entry, not deleted", (int)ErrorCode.INVALID_VALUE);
            }
            list.Remove(value);
        }

        /// <summary>
        /// A missing or non-DateTime value reads as a zero DateTime, so this returns "n/a" rather
        /// than an empty string.
        /// </summary>
        public string ModuleAdjustDate
        {
            get
            {
                return FormatDate((mValues.mAuthorizedSettings.ContainsKey(MODULE_ADJUST_DATE_KEY) && (mValues.mAuthorizedSettings[MODULE_ADJUST_DATE_KEY] is DateTime)) ? mValues.mAuthorizedSettings[MODULE_ADJUST_DATE_KEY] : new DateTime());
            }
        }

        /// <summary>
        /// A staged null, from "unknown" or an empty string, reads back as an empty string.
        /// </summary>
        public string PendingModuleAdjustDate
        {
            get
            {
                if (!mPendingAuthorizedSettings.ContainsKey(MODULE_ADJUST_DATE_KEY))
                {
                    return ModuleAdjustDate;
                }
                return FormatDate(mPendingAuthorizedSettings[MODULE_ADJUST_DATE_KEY]);
            }
            set
            {
                // ParseDate may throw FormatException from its last fallback, and nothing is
                // staged then.
                mPendingAuthorizedSettings[MODULE_ADJUST_DATE_KEY] = ParseDate(value);
            }
        }

        public string ModuleVerifyDate
        {
            get
            {
                return FormatDate((mValues.mAuthorizedSettings.ContainsKey(MODULE_VERIFY_DATE_KEY) && (mValues.mAuthorizedSettings[MODULE_VERIFY_DATE_KEY] is DateTime)) ? mValues.mAuthorizedSettings[MODULE_VERIFY_DATE_KEY] : new DateTime());
            }
        }

        public string PendingModuleVerifyDate
        {
            get
            {
                if (!mPendingAuthorizedSettings.ContainsKey(MODULE_VERIFY_DATE_KEY))
                {
                    return ModuleVerifyDate;
                }
                return FormatDate(mPendingAuthorizedSettings[MODULE_VERIFY_DATE_KEY]);
            }
            set
            {
                // Same parsing and staging as the adjust date.
                mPendingAuthorizedSettings[MODULE_VERIFY_DATE_KEY] = ParseDate(value);
            }
        }

        /// <summary>
        /// Lists "099" first when Option099 is set, then the names of set bits from lowest to
        /// highest, comma-separated, for example "099,A,B". Names that OptionName rejects or
        /// returns blank are left out, so with the base OptionName only "099" can appear.
        /// </summary>
        public string OptionSummary
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (Option099)
                {
                    sb.Append("099");
                }
                for (long opt = 1; opt != 0; opt <<= 1)
                {
                    if ((opt & this.HardwareOptions) != 0)
                    {
                        try
                        {
                            string s = OptionName(opt);
                            if (String.IsNullOrWhiteSpace(s))
                            {
                                continue;
                            }
                            if (sb.Length > 0)
                            {
                                sb.Append(',');
                            }
                            sb.Append(s);
                        }
                        catch (Exception)
                        {
                            //Ignore unrecognized options
                        }
                    }
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// True when any bit of mask is enabled, not only when all of them are.
        /// </summary>
        public bool HasOption(long mask)
        {
            return (HardwareOptions & mask) != 0;
        }

        /// <summary>
        /// Must be overridden; the base throws for every mask.
        /// </summary>
        public virtual string OptionName(long mask)
        {
            throw new COMException("OptionName must be overridden", (int)ErrorCode.CORE_GENERAL_FAILURE);
        }

        public virtual long OptionMask(string name)
        {
            throw new COMException("OptionMask must be overridden", (int)ErrorCode.CORE_GENERAL_FAILURE);
        }

        /// <summary>
        /// An option counts as available when its bit is set or is linked to the set options by
        /// DuplicateOptionsMask. OptionMask may throw for an unknown name.
        /// </summary>
        public bool VerifyCapability(string optionName)
        {
            return ((HardwareOptions | DuplicateOptionsMask(HardwareOptions)) & OptionMask(optionName)) != 0;
        }

        /// <summary>
        /// Uses the Seed of the current pending settings, so the caller's code must have been
        /// computed from the same staged edits.
        /// </summary>
        String ComputeAuthorization(SecureWriteType type)
        {
            String seed = Seed;

            return ComputeAuthorization(type, seed);
        }

        /// <summary>
        /// Hashes the seed followed by a per-type sequence string. UserChange needs no code and
        /// returns an empty string, which VerifyAuthorization treats as nothing to check.
        /// </summary>
        internal static String ComputeAuthorization(SecureWriteType type, String seed)
        {

            String sequence;
            switch (type)
            {
                case SecureWriteType.Calibration:
                    sequence = Sequence(862381540, 261);
                    break;

                case SecureWriteType.Factory:
                    sequence = Sequence(786630246, 136);
                    break;

                case SecureWriteType.ManufacturingChange:
                    sequence = Sequence(319449070, 151);
                    break;

                case SecureWriteType.SerialNumberChange:
                    sequence = Sequence(907937246, 227);
                    break;

                case SecureWriteType.LicenseKeyChange:
                    sequence = Sequence(2658268, 207);
                    break;

                case SecureWriteType.UserChange:
                    return String.Empty;

                default:
                    throw new COMException(String.Format("Unrecognized write type: {0}", type), (int)ErrorCode.INVALID_VALUE);
            }

            // Lower-case hex MD5 of the ASCII text, always 32 characters long.
            return ComputeSignature(Encoding.ASCII.GetBytes(seed + sequence));
        }

        /// <summary>
        /// Lists authorized keys whose pending value differs from the committed one, or that exist
        /// only in the pending set. Public settings are never examined.
        /// </summary>
        private List<String> GetChanges()
        {
            List<String> rv = new List<String>();

            foreach (String key in mPendingAuthorizedSettings.Keys)
            {
                if (mValues.mAuthorizedSettings.ContainsKey(key))
                {
                    Object oldValue = mValues.mAuthorizedSettings[key];
                    Object newValue = mPendingAuthorizedSettings[key];

                    // Lists count as changed when their counts differ or an old item is missing
                    // from the new list; order is ignored.
                    if ((oldValue is List<String>) && (newValue is List<String>))
                    {
                        List<String> oldListValue = (List<String>)oldValue;
                        List<String> newListValue = (List<String>)newValue;

                        if (oldListValue.Count != newListValue.Count)
                        {
                            rv.Add(key);
                            continue;
                        }
                        foreach (String item in oldListValue)
                        {
                            if (!newListValue.Contains(item))
                            {
                                rv.Add(key);
                                break;
                            }
                        }
                    }
                    else if (oldValue == null)
                    {
                        // A null committed value counts as changed only when the pending value is
                        // not null.
                        if (newValue != null)
                        {
                            rv.Add(key);
                        }
                    }
                    else if (!oldValue.Equals(newValue))
                    {
                        rv.Add(key);
                    }
                }
                else
                {
                    rv.Add(key);
                }
            }

            return rv;
        }

        /// <summary>
        /// Throws unless the changed authorized keys fit the write type. Calibration and Factory
        /// allow any change, ManufacturingChange rejects a manufacturing number change,
        /// SerialNumberChange allows only the serial number, LicenseKeyChange allows module dates
        /// plus a licensed serial or option change, and UserChange allows none.
        /// </summary>
        private void VerifyChangeScope(SecureWriteType type)
        {
            List<String> changed = GetChanges();

            // Clear adds the pending id even when the committed set lacks it, so without this
            // removal the first write after defaults would report it as changed.
            changed.Remove(UNIQUE_ID_KEY);
            switch (type)
            {
                case SecureWriteType.Calibration:
                case SecureWriteType.Factory:
                    break;

                case SecureWriteType.ManufacturingChange:
                    // Every authorized key except the manufacturing number may change under this
                    // type.
                    if (changed.Contains(MANUFACTURING_NUMBER_KEY))
                    {
                        throw new COMException("Unauthorized changes to nonvolatile settings", (int)ErrorCode.INVALID_VALUE);
                    }
                    break;

                case SecureWriteType.SerialNumberChange:
                    {
                        // The serial number is the only key allowed to differ.
                        changed.Remove(SERIAL_NUMBER_KEY);

                        if (changed.Count > 0)
                        {
                            throw new COMException("Unauthorized changes to nonvolatile settings", (int)ErrorCode.INVALID_VALUE);
                        }
                    }
                    break;

                case SecureWriteType.LicenseKeyChange:
                    {
                        // Module dates may change freely under a license write.
                        changed.Remove(MODULE_VERIFY_DATE_KEY);
                        changed.Remove(MODULE_ADJUST_DATE_KEY);

                        if (changed.Contains(SERIAL_NUMBER_KEY))
                        {
                            // A serial change under a license write needs its own license, and
                            // ForceRequiredChanges later resets the staged options.
                            VerifyCoreExchangeLicense();
                            changed.Remove(SERIAL_NUMBER_KEY);
                        }

                        if (changed.Contains(HARDWARE_OPTIONS_KEY))
                        {
                            VerifyHardwareOptionLicenses();
                            changed.Remove(HARDWARE_OPTIONS_KEY);
                        }

                        if (changed.Count > 0)
                        {
                            throw new COMException("Unauthorized changes to nonvolatile settings", (int)ErrorCode.INVALID_VALUE);
                        }
                    }
                    break;

                case SecureWriteType.UserChange:
                    {
                        // Public settings are outside GetChanges, so a user write can still change
                        // them, limited only by VerifyPassphrase.
                        if (changed.Count > 0)
                        {
                            throw new COMException("Unauthorized changes to nonvolatile settings", (int)ErrorCode.INVALID_VALUE);
                        }
                    }
                    break;

                default:
                    throw new COMException(String.Format("Unrecognized write type: {0}", type), (int)ErrorCode.INVALID_VALUE);
            }
        }

        /// <summary>
        /// For each bit set in the pending mask but not in the committed one, checks prerequisite
        /// licenses and then the option's own license. Names are built as license model name,
        /// underscore, option name, such as "X123B_FOO", and each is checked against the committed
        /// serial number.
        /// </summary>
        private void VerifyHardwareOptionLicenses()
        {
            // Going through the text form accepts whatever integer type is boxed.
            long oldHardwareOptions = long.Parse(mValues.mAuthorizedSettings[HARDWARE_OPTIONS_KEY].ToString());
            long pendingHardwareOptions = long.Parse(mPendingAuthorizedSettings[HARDWARE_OPTIONS_KEY].ToString());

            for (long opt = 1; opt != 0; opt <<= 1)
            {
                if (((opt & pendingHardwareOptions) != 0) && ((opt & oldHardwareOptions) == 0))
                {
                    String prodOption = String.Concat(mLicenseModelName, "_", OptionName(opt));
                    long prereq = PrerequisiteOptionsMask(opt);
                    for (long mask = 1; mask != 0; mask <<= 1)
                    {
                        if ((mask & prereq) != 0)
                        {
                            String name = OptionName(mask);
                            // A prerequisite the module already has, directly or through
                            // DuplicateOptionsMask, needs no license.
                            if (!VerifyCapability(name))
                            {
                                String key = String.Concat(mLicenseModelName, "_", name);
                                if (!mLicenseProxy.Validate(key, NONVOLATILE_SETTINGS_VERSION, SerialNumber))
                                {
                                    throw new COMException(String.Format("Unauthorized changes to nonvolatile settings - pre-requisite license {0} required for {1} upgrade.", key, prodOption), (int)ErrorCode.INVALID_VALUE);
                                }
                            }
                        }
                    }
                    // The upgrade is accepted as soon as a license for any alias name validates.
                    foreach (var alias in GetAliasOptions(OptionName(opt)))
                    {
                        var prodAlias = String.Concat(mLicenseModelName, "_", alias);
                        if (mLicenseProxy.Validate(prodAlias, NONVOLATILE_SETTINGS_VERSION, SerialNumber))
                        {
                            return;
                        }
                    }
                    throw new COMException(String.Format("Unauthorized changes to nonvolatile settings - license required for {0} upgrade.", prodOption), (int)ErrorCode.INVALID_VALUE);
                }
            }
        }

        /// <summary>
        /// Validates the fixed feature name against the new pending serial number and the committed
        /// manufacturing number.
        /// </summary>
        private void VerifyCoreExchangeLicense()
        {
            String key = String.Concat(mLicenseModelName, "_", "SNWRTSN");
            if (!mLicenseProxy.Validate(key, NONVOLATILE_SETTINGS_VERSION, mPendingAuthorizedSettings[SERIAL_NUMBER_KEY].ToString(), ManufacturingNumber))
            {
                throw new COMException(String.Format("Unauthorized changes to nonvolatile settings - license required for serial number overwrite.", key), (int)ErrorCode.INVALID_VALUE);
            }
        }

        /// <summary>
        /// True when the serial number equals the manufacturing number, which the serial setter
        /// accepts in place of its usual patterns.
        /// </summary>
        private bool IsReplacementModule()
        {
            return SerialNumber.Equals(ManufacturingNumber);
        }

        /// <summary>
        /// Runs after the authorization check, so the code the caller supplied covers the staged
        /// options as they were before this reset.
        /// </summary>
        private void ForceRequiredChanges(SecureWriteType type)
        {
            List<String> changed = GetChanges();

            if ((SecureWriteType.LicenseKeyChange == type) && changed.Contains(SERIAL_NUMBER_KEY))
            {
                PendingHardwareOptions = BaseHardwareOptions;
            }
        }

        /// <summary>
        /// With a passphrase set, a user write whose authorization differs from it may still change
        /// the asset number and system identification, but not the passphrase or the calibration
        /// settings. An empty committed passphrase lets every user write through.
        /// </summary>
        protected virtual void VerifyPassphrase(SecureWriteType type, String authorization)
        {
            if ((SecureWriteType.UserChange == type) && (!String.IsNullOrEmpty(Passphrase)) && (!Passphrase.Equals(authorization)))
            {
                //Without the passphrase, the passphrase and calibration settings must stay unchanged
                if ((PendingPassphrase != Passphrase) ||
                    (PendingEnableInstrumentCalWarnings != EnableInstrumentCalWarnings) ||
                    (PendingEnableModuleCalWarnings != EnableModuleCalWarnings) ||
                    (PendingEnablePeriodicCal != EnablePeriodicCal) ||
                    (PendingModuleCalInterval != ModuleCalInterval) ||
                    (PendingInstrumentCalInterval != InstrumentCalInterval) ||
                    (PendingCalDueReminder != CalDueReminder))
                {
                    throw new COMException("Invalid passphrase", (int)ErrorCode.INVALID_VALUE);
                }
            }
        }

        /// <summary>
        /// Uses ordinal string equality, so the caller's code must match the lower-case hex form
        /// exactly.
        /// </summary>
        void VerifyAuthorization(SecureWriteType type, String authorization)
        {
            String old = ComputeAuthorization(type);
            if (!String.IsNullOrEmpty(old) && (!old.Equals(authorization)))
            {
                throw new COMException("Invalid authorization", (int)ErrorCode.INVALID_VALUE);
            }
        }

        string ComputeSignature()
        {
            return ComputeSignature(true);
        }

        /// <summary>
        /// Signs only the committed values: version, write count, both dictionaries and a fixed
        /// seed string, serialized one after another. mSignature itself is not included.
        /// </summary>
        string ComputeSignature(bool useNewAlgorithm)
        {
            String seed = Sequence(368946227, 417);
            BinaryFormatter serializer = new BinaryFormatter();
            serializer.Binder = new CoreSerializationBinder();
            PersistedValues reserializedMValues;
            // Reserialize mValues to get a fresh copy of the boxed values
            using (MemoryStream ms1 = new MemoryStream())
            {
                serializer.Serialize(ms1, mValues);
                using (MemoryStream ms2 = new MemoryStream(ms1.ToArray()))
                {
                    reserializedMValues = (PersistedValues)serializer.Deserialize(ms2);
                }
            }
            using (MemoryStream s = new MemoryStream())
            {
                serializer.Serialize(s, reserializedMValues.mVersion);
                serializer.Serialize(s, reserializedMValues.mWriteCount);
                serializer.Serialize(s, reserializedMValues.mAuthorizedSettings);
                serializer.Serialize(s, reserializedMValues.mPublicSettings);
                serializer.Serialize(s, seed);
                byte[] ba;
                // The older form uses GetBuffer, which returns the whole internal buffer including
                // unused zero bytes past the written length, so it hashes differently from
                // ToArray.
                if (useNewAlgorithm)
                {
                    ba = s.ToArray();
                }
                else
                {
                    ba = s.GetBuffer();
                }

                // Normalize any mscorlib version in the serialized data to 2.0.0.0
                byte[] original = Encoding.ASCII.GetBytes("mscorlib, Version=");
                byte[] suffix = Encoding.ASCII.GetBytes(", Culture=neutral, PublicKeyToken=b77a5c561934e089");
                byte[] replacement = Encoding.ASCII.GetBytes("mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
                List<Byte> reserializedBytes = new List<Byte>();
                for (int offset = 0; offset < ba.Length; offset++)
                {
                    if (IsMatch(ba, offset, original))
                    {
                        int offset2;
                        bool found = false;
                        for (offset2 = offset + original.Length; offset2 < ba.Length; offset2++)
                        {
                            if (ba[offset2] == ',')
                            {
                                found = true;
                                break;
                            }
                        }
                        // The name is replaced only when the first comma after the version is
                        // followed by the expected suffix; otherwise one byte is copied and
                        // scanning goes on.
                        if (found && IsMatch(ba, offset2, suffix))
                        {
                            reserializedBytes.AddRange(replacement);
                            // Lands on the last suffix byte so that the loop's increment moves
                            // past the whole name.
                            offset = offset2 + suffix.Length - 1;
                        }
                        else
                        {
                            reserializedBytes.Add(ba[offset]);
                        }
                    }
                    else
                    {
                        reserializedBytes.Add(ba[offset]);
                    }
                }

                return ComputeSignature(reserializedBytes.ToArray());
            }
        }
        /// <summary>
        /// Compares ASCII bytes case-insensitively, and returns false when the pattern would run
        /// past the end of data.
        /// </summary>
        static bool IsMatch(byte[] data, int offset, byte[] pattern)
        {
            for (int i = 0; i < pattern.Length; i++)
            {
                // Case insensitive comparison
                if (((offset + i) >= data.Length) || (Char.ToLower((Char)data[offset + i]) != Char.ToLower((Char)pattern[i])))
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Serializes with no custom binder. The bytes feed Seed's hash, so any change to the
        /// pending authorized dictionary changes the seed.
        /// </summary>
        byte[] GetPendingAuthorizedSettings()
        {

            MemoryStream s = new MemoryStream();
            BinaryFormatter serializer = new BinaryFormatter();
            serializer.Serialize(s, mPendingAuthorizedSettings);
            byte[] rv = s.ToArray();
            s.Close();

            return rv;
        }

        /// <summary>
        /// MD5 hash written as two lower-case hex digits per byte, 32 characters in all.
        /// </summary>
        static String ComputeSignature(byte[] data)
        {
            using (MD5 csp = new MD5CryptoServiceProvider())
            {
                data = csp.ComputeHash(data);

                StringBuilder sb = new StringBuilder();
                foreach (byte b in data)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Shifts a 32-bit register count times, feeding back the XOR of bits 31, 6, 5 and 1, and
        /// returns the final value in decimal. The register is a signed int, so the text can begin
        /// with a minus sign.
        /// </summary>
        static String Sequence(int seed, int count)
        {
            int value = seed;

            for (int i = 0; i < count; i++)
            {
                int bit = 0;
                if ((value & 0x80000000) != 0)
                {
                    bit ^= 1;
                }
                if ((value & 0x40) != 0)
                {
                    bit ^= 1;
                }
                if ((value & 0x20) != 0)
                {
                    bit ^= 1;
                }
                if ((value & 0x2) != 0)
                {
                    bit ^= 1;
                }
                value = value << 1 | bit;
            }
            return value.ToString();
        }

        /// <summary>
        /// Order matters: the scope, authorization and passphrase checks all read the pending and
        /// committed sets before anything changes, so a failed check commits nothing.
        /// </summary>
        Byte[] ToBytes(SecureWriteType type, String authorization)
        {
            VerifyChangeScope(type);
            VerifyAuthorization(type, authorization);
            VerifyPassphrase(type, authorization);

            ForceRequiredChanges(type);

            // The pending dictionaries become the committed ones by reference, and Clear then
            // makes new pending copies so later edits stay separate.
            mValues.mAuthorizedSettings = mPendingAuthorizedSettings;
            mValues.mPublicSettings = mPendingPublicSettings;

            Clear();

            mValues.mVersion = NONVOLATILE_SETTINGS_VERSION;
            ++mValues.mWriteCount;

            // The signature is computed after the version and count change, because both are part
            // of what it covers.
            mIsValid = true;
            mValues.mSignature = ComputeSignature();

            MemoryStream s = new MemoryStream();
            BinaryFormatter serializer = new BinaryFormatter();
            serializer.Serialize(s, mValues);
            s.Flush();
            s.Close();
            Byte[] data = s.ToArray();

            s = new MemoryStream();
            GZipStream gzip = new GZipStream(s, CompressionMode.Compress);
            gzip.Write(data, 0, data.Length);
            gzip.Flush();
            s.Flush();
            // Closing the gzip stream writes its final block; ToArray still works on the closed
            // MemoryStream.
            gzip.Close();

            data = s.ToArray();

            // Scrambled last, which is the first step the loading constructor undoes.
            Scramble(data);

            return data;
        }

        /// <summary>
        /// XORs each byte with the low byte of a register started at 123, fed back from bits 7, 3,
        /// 2 and 1; the first step gives 246. The stream depends only on position, so calling this
        /// twice restores the data.
        /// </summary>
        static void Scramble(Byte[] data)
        {
            int value = 123;

            for (int i = 0; i < data.Length; i++)
            {
                int bit = 0;
                if ((value & 128) != 0)
                {
                    bit ^= 1;
                }
                if ((value & 8) != 0)
                {
                    bit ^= 1;
                }
                if ((value & 4) != 0)
                {
                    bit ^= 1;
                }
                if ((value & 2) != 0)
                {
                    bit ^= 1;
                }
                value = value << 1 | bit;

                data[i] ^= (Byte)value;
            }
        }

        /// <summary>
        /// Returns the text after the first comma, searching from the second character, whose
        /// remainder contains ten hex digits and a comma. The pattern is not anchored, so that
        /// match may sit further along. For "1/2/2020,ABCDEF0123,ok" the result is "ABCDEF0123,ok".
        /// </summary>
        static string ExtractCalId(String value)
        {
            int lastIndex = 0;

            while (true)
            {
                lastIndex = value.IndexOf(',', lastIndex + 1);
                if (lastIndex < 0)
                {
                    break;
                }
                String test = value.Substring(lastIndex + 1);
                if (Regex.IsMatch(test, "[a-f0-9]{10},.*", RegexOptions.IgnoreCase))
                {
                    return test;
                }
            }
            throw new COMException("Validation entry must contain a 'Cal ID'", (int)ErrorCode.INVALID_VALUE);
        }

        /// <summary>
        /// Looks only at the first comma-separated field, trying the exact formats in the current
        /// culture, then invariant-culture parsing, then current-culture parsing. Any exception,
        /// such as input with no non-empty field, gives false.
        /// </summary>
        static bool IsValidDateFormat(String value)
        {
            try
            {
                char[] delim = { ',' };
                string[] values = value.Split(delim, StringSplitOptions.RemoveEmptyEntries);
                DateTime dt;
                if (DateTime.TryParseExact(values[0], DATETIME_FORMATS, null, DateTimeStyles.AllowWhiteSpaces, out dt))
                {
                    return true;
                }
                //Fall back to loose and unlimited formats
                if (DateTime.TryParse(values[0], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt))
                {
                    return true;
                }
                return DateTime.TryParse(values[0], out dt);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null for empty text or "unknown" in any case, a zero DateTime for "n/a", and
        /// otherwise the parsed date. The final DateTime.Parse throws FormatException for text that
        /// no step accepts.
        /// </summary>
        public static object ParseDate(String value)
        {
            if (String.IsNullOrEmpty(value) || value.Equals(DATETIME_UNKNOWN, StringComparison.InvariantCultureIgnoreCase))
            {
                return null;
            }
            if (value.Equals(DATETIME_NOT_APPLICABLE, StringComparison.InvariantCultureIgnoreCase))
            {
                return new DateTime();
            }
            DateTime dt;
            if (DateTime.TryParseExact(value, DATETIME_FORMATS, null, DateTimeStyles.AllowWhiteSpaces, out dt))
            {
                return dt;
            }
            //Fall back to loose and unlimited formats
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt))
            {
                return dt;
            }
            return DateTime.Parse(value);
        }

        /// <summary>
        /// Applies the same test ParseDate uses for null, without parsing.
        /// </summary>
        public static bool IsUnknownDate(String value)
        {
            return (String.IsNullOrEmpty(value) || DATETIME_UNKNOWN.Equals(value, StringComparison.InvariantCultureIgnoreCase));
        }

        public static bool IsNotApplicableDate(String value)
        {
            return DATETIME_NOT_APPLICABLE.Equals(value, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Returns an empty string for null or a non-DateTime value, "n/a" for zero ticks, and
        /// otherwise the date in the current culture's default format.
        /// </summary>
        protected static string FormatDate(Object value)
        {
            if ((null == value) || !(value is DateTime))
            {
                return string.Empty;
            }
            DateTime dt = (DateTime)value;
            if (0 == dt.Ticks)
            {
                return DATETIME_NOT_APPLICABLE;
            }
            return dt.ToString();
        }

        /// <summary>
        /// Sums the hash codes of the committed parts.
        /// </summary>
        public override int GetHashCode()
        {
            return mValues.mVersion.GetHashCode() + mValues.mWriteCount.GetHashCode() +
                mValues.mAuthorizedSettings.GetHashCode() + mValues.mPublicSettings.GetHashCode() + mValues.mSignature.GetHashCode();
        }

        /// <summary>
        /// Compares only committed values and ignores pending edits. Cal lists match by count and
        /// membership regardless of order, other authorized values by Object.Equals, and public
        /// values by the stored value's Equals.
        /// </summary>
        public override bool Equals(Object obj)
        {
            SecureSettings rhs = obj as SecureSettings;
            if (null == rhs)
            {
                return false;
            }

            if (!mValues.mVersion.Equals(rhs.mValues.mVersion) || (mValues.mWriteCount != rhs.mValues.mWriteCount)
                || (mValues.mAuthorizedSettings.Count != rhs.mValues.mAuthorizedSettings.Count)
                || (mValues.mPublicSettings.Count != rhs.mValues.mPublicSettings.Count)
                || (!mValues.mSignature.Equals(rhs.mValues.mSignature)))
            {
                return false;
            }

            foreach (string key in mValues.mAuthorizedSettings.Keys)
            {
                if (rhs.mValues.mAuthorizedSettings.ContainsKey(key))
                {
                    if (CAL_VERIFICATION_KEY.Equals(key, StringComparison.InvariantCultureIgnoreCase)
                        || CAL_ADJUSTMENT_KEY.Equals(key, StringComparison.InvariantCultureIgnoreCase))
                    {
                        List<string> myList = mValues.mAuthorizedSettings[key] as List<string>;
                        List<string> rhsList = rhs.mValues.mAuthorizedSettings[key] as List<string>;
                        if ((null == myList) || (null == rhsList) || (myList.Count != rhsList.Count))
                        {
                            return false;
                        }
                        foreach (string sKey in myList)
                        {
                            if (!rhsList.Contains(sKey))
                            {
                                return false;
                            }
                        }
                    }
                    else if (!Object.Equals(mValues.mAuthorizedSettings[key], rhs.mValues.mAuthorizedSettings[key]))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            foreach (string key in mValues.mPublicSettings.Keys)
            {
                if (rhs.mValues.mPublicSettings.ContainsKey(key))
                {
                    if (!mValues.mPublicSettings[key].Equals(rhs.mValues.mPublicSettings[key]))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            return true;
        }
    }
}
