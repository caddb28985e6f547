using System;

using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Utility.Header;
using Agilent.ModularInstruments.Core.Utility.Log;

using Agilent.ModularInstruments.Trigger;

namespace Agilent.ModularInstruments.Core.Module
{

	/// <summary>
	/// An ICoreTrigger object for the most common trigger signals.
	/// Can be used with CommonReg to support Trigger1-7.
	///
	/// SupportedTriggerSource can be overridden to support different
	/// sources.  TranslateTriggerSource delegate must always be provided.
	/// </summary>
	public abstract class CommonCoreTrigger : AbstractCoreTrigger
	{
		/// <summary>
		/// The common resolution is 4 ns per duration clock.
		/// </summary>
		public const double COMMON_TRIGGER_RESOLUTION = (4E-9);

		/// <summary>
		/// The TrigOutSelect value for TriggerSource.Off: it selects none of the sources.
		/// </summary>
		protected const int SELECT_NO_SOURCE = 0xF;

		#region Protected Members
		/// <summary>
		/// Clock period used to convert the trigger duration into register values.
		/// </summary>
		private readonly double mTrigDurationClockPeriod;

		/// <summary>
		/// Trigger sources supported by this object.
		/// </summary>
		protected readonly TriggerSource[] mSupportedTriggerSource;

		/// <summary>
		/// Maps a trigger source to the value written to the TrigOutSelect bit field.
		/// </summary>
		protected readonly MapTriggerSourceToSelect mMapTriggerSourceDelegate;

		/// <summary>
		/// Each AbstractBase Trigger Object will have unique fields to this particular logical trigger.
		/// </summary>
		protected IBitField mTrigDirectionBitField;
		
		/// <summary>
		/// Register in order to create and write the Invert bit field.
		/// This member is shared with the AbstractDigitaliser objects.
		/// </summary>
		protected Reg32T<TrigBF> mTrigRegCommonBFs;

		/// <summary>
		/// Each AbstractBase Trigger Object will have unique fields to this particular logical trigger.
		/// </summary>
		protected Reg32 mTrigRegDirTerm;

		/// <summary>
		/// Class delegate for translating trigger source to an integer constant.
		/// </summary>
		public delegate int MapTriggerSourceToSelect(TriggerSource source);

		/// <summary>
		/// Class specific static triggerSource array that is returned to ClassTriggerSources.
		/// </summary>
		private static readonly TriggerSource[] mCommonTriggerSources1 = {TriggerSource.Immediate,
                                                                              TriggerSource.Bus,
                                                                              TriggerSource.Hardware1,
                                                                              TriggerSource.Hardware2,
                                                                              TriggerSource.Hardware3,
                                                                              TriggerSource.Software1,
                                                                              TriggerSource.Software2        
        };

		/// <summary>
		/// Trigger2 sources.
		/// </summary>
		private static readonly TriggerSource[] mCommonTriggerSources2 = {
																			 TriggerSource.Hardware1,
																			 TriggerSource.Hardware2,
																			 TriggerSource.Hardware3,
                                                                              TriggerSource.Hardware4,
																			 TriggerSource.Software1
		};

		/// <summary>
		/// Trigger3 sources do not include Hardware1.
		/// </summary>
		private static readonly TriggerSource[] mCommonTriggerSources3 = {
																			 TriggerSource.Hardware2,
																			 TriggerSource.Hardware3,
																			 TriggerSource.Hardware4,
																			 TriggerSource.Software1
		};

		/// <summary>
		/// Trigger4 sources; Immediate is left out.
		/// </summary>
		private static readonly TriggerSource[] mCommonTriggerSources4 = {
																			 TriggerSource.Bus,
																			 TriggerSource.Hardware1,
																			 TriggerSource.Hardware2,
                                                                              TriggerSource.Hardware3,
                                                                              TriggerSource.Hardware4,
																			 TriggerSource.Software1,
																			 TriggerSource.Software2
		};

		/// <summary>
		/// Does not directly support (100)ExternalTrigger1-4(106) and and (200)ExternalSync1-2 (201) because a new TriggerSource 
		/// type was defined for the development of this trigger type (XTriggerOrSync).
		/// Thus any time these objects are created, a derived version is required.
		/// </summary>
		/// <param name="whichTrig">Trigger1-Trigger4?</param>
		/// <param name="resolution">Duration property resoution</param>
		/// <param name="moduleBase">AbstractBase object instance</param>
		protected CommonCoreTrigger(LogicalTrigger whichTrig, double resolution, ICoreModule moduleBase)
			: this(whichTrig, resolution, moduleBase, CommonTriggerSupportedSources(whichTrig), CommonTriggerSourceToSelect)
		{
		}

		/// <summary>
		/// Constructs the trigger with the specified supported sources and source mapping.
		///
		/// Constructs the mTrigRegCommonBFs member from the register in this 
		/// class regardless of which logical trigger the object is.
		/// </summary>
		/// <param name="whichTrig">Which logical trigger port object should be constructed.</param>
		/// <param name="resolution"></param>
		/// <param name="moduleBase">Instance of the module that will use this trigger.</param>
		/// <param name="supportedSources">Trigger sources that are supported for this object.</param>
		/// <param name="mapTriggerSourceDelegate">Function that maps the TriggerSource int enumerations to the BF controlling TriggerInSelect.  Encapusulates module-specific reg values.</param>
		protected CommonCoreTrigger(Trigger.LogicalTrigger whichTrig, double resolution, ICoreModule moduleBase, TriggerSource[] supportedSources, MapTriggerSourceToSelect mapTriggerSourceDelegate)
			: base(whichTrig, new PropertyLimits<double>(0, 63.0 * Math.Pow(2, 31) * resolution), moduleBase)
		{
			// The largest duration is 63 * 2^31 * resolution, the same product as the limit passed
			// to the base; at 4 ns that is about 541 seconds.
			this.mTrigDurationClockPeriod = resolution;
			this.mSupportedTriggerSource = supportedSources;
			this.mMapTriggerSourceDelegate = mapTriggerSourceDelegate;

			// All triggers share the TrigDirectionTerm register; each trigger takes only its own
			// direction bit from it.
			CommonReg RegCommon = moduleBase.CommonReg;
			mTrigRegDirTerm = RegCommon.GetRegCommon(eCommonReg.TrigDirectionTerm);

			switch (whichTrig)
			{
				// Trigger1 and Trigger2 use the shared typed registers from CommonReg as they are;
				// Trigger3 to Trigger7 get a new typed wrapper around the underlying register.
				case Trigger.LogicalTrigger.Trigger1:
					mTrigRegCommonBFs = RegCommon.Trig1;
					mTrigDirectionBitField = RegCommon.TrigDirectionTerm.Field(TrigDirectionTermBF.Trig1Dir);
					break;

				case Trigger.LogicalTrigger.Trigger2:
					mTrigRegCommonBFs = RegCommon.Trig2;
					mTrigDirectionBitField = RegCommon.TrigDirectionTerm.Field(TrigDirectionTermBF.Trig2Dir);
					break;

				case LogicalTrigger.Trigger3:
					mTrigRegCommonBFs = new Reg32T<TrigBF>(RegCommon.Trig3.Reg32, true);
					mTrigDirectionBitField = RegCommon.TrigDirectionTerm.Field(TrigDirectionTermBF.Trig3Dir);
					break;

				case LogicalTrigger.Trigger4:
					mTrigRegCommonBFs = new Reg32T<TrigBF>(RegCommon.Trig4.Reg32, true);
					mTrigDirectionBitField = RegCommon.TrigDirectionTerm.Field(TrigDirectionTermBF.Trig4Dir);
					break;

                case LogicalTrigger.Trigger5:
                    mTrigRegCommonBFs = new Reg32T<TrigBF>(RegCommon.Trig5.Reg32, true);
                    mTrigDirectionBitField = RegCommon.TrigDirectionTerm.Field(TrigDirectionTermBF.Trig5Dir);
                    break;

                case LogicalTrigger.Trigger6:
                    mTrigRegCommonBFs = new Reg32T<TrigBF>(RegCommon.Trig6.Reg32, true);
                    mTrigDirectionBitField = RegCommon.TrigDirectionTerm.Field(TrigDirectionTermBF.Trig6Dir);
                    break;

                case LogicalTrigger.Trigger7:
                    mTrigRegCommonBFs = new Reg32T<TrigBF>(RegCommon.Trig7.Reg32, true);
                    mTrigDirectionBitField = RegCommon.TrigDirectionTerm.Field(TrigDirectionTermBF.Trig7Dir);
                    break;

                default:
					// Trigger5 to Trigger7 are handled above, so the message understates what is
					// supported; any other value throws here.
					throw new Exception(String.Format("Can't create {0}.  Can only create Trig1, Trig2, Trig3, or Trig4."
															, Enum.GetName(typeof(LogicalTrigger), whichTrig)));
			}
		}
		#endregion Protected Members

		#region Public Methods
		/// <summary>
		/// Returns an array of trigger sources which can be used as a source for the output of the trigger.
		/// </summary>
		public override TriggerSource[] SupportedOutputPortSource { get { return mSupportedTriggerSource; } }

		/// <summary>
		/// Writes the trigger registers to the hardware.
		/// </summary>
		public override void ApplyRegValuesToHw(bool ForceApply)
		{
			// Apply values written in UpdateRegValues method
			mTrigRegCommonBFs.Apply(mModuleBase.ActiveDriver, ForceApply);
            // The direction register is written after the trigger's own register, and both use the
            // module's active driver.
            mTrigRegDirTerm.Apply(mModuleBase.ActiveDriver, ForceApply);

			// Clear SettingsDirty flag, as we've applied our changes to the hardware
			AnyRegSettingsDirty = false;
		}
		#endregion

		#region Internal Methods
		/// <summary>
		/// Writes internal value changes to the register value caches.
		/// </summary>
		public override void UpdateRegValues(bool ForceApply)
		{
			// A forced update marks every property pending, so every field is rewritten even when
			// its value has not changed.
			if (ForceApply)
			{
				SetPropertyChangePending(TriggerPropertyChanged.All);
			}

			// Once anything is pending the registers count as dirty until ApplyRegValuesToHw
			// writes them out.
			if (AnyPropertyChangePending == true)
			{
				AnyRegSettingsDirty = true;
			}

			if (PropertyChangePending(TriggerPropertyChanged.Direction) == true)
			{
				mTrigDirectionBitField.Value = (int)Direction;
			}

			if (PropertyChangePending(TriggerPropertyChanged.Mode) == true)
			{
				mTrigRegCommonBFs.Field(TrigBF.ModeLevel).Value = (int)Mode;
			}

			if (PropertyChangePending(TriggerPropertyChanged.Edge) == true)
			{
				mTrigRegCommonBFs.Field(TrigBF.EdgeNeg).Value = (int)Polarity;
			}

			if (PropertyChangePending(TriggerPropertyChanged.Invert) == true)
			{
				mTrigRegCommonBFs.Field(TrigBF.Invert).Value = Invert ? 1 : 0;
			}

			if (PropertyChangePending(TriggerPropertyChanged.Duration) == true)
			{
				Int32 dur = 0;
				Int32 exp = 0;

				// A duration of zero or less writes 0 to both the mantissa and the exponent.
				if (mDuration > 0)
				{
					double durInClocks = mDuration / mTrigDurationClockPeriod;
					// The exponent is chosen so that the mantissa fits in six bits, with at most
					// 63 clocks. For example, 1 us at 4 ns is 250 clocks; log2 250 is about 7.97,
					// so exp = ceil(1.97) = 2 and dur = round(250 / 4) = 63.
					exp = (Int32)Math.Ceiling(Math.Log(durInClocks, 2) - 5.999);

					// Short durations give a negative exponent, which is clamped to 0 so the count
					// is used without scaling; 20 ns becomes 5 clocks, which gives dur 5 and exp
					// 0.
					if (exp < 0)
					{
						exp = 0;
					}
					// Rounding can produce 64 near a power-of-two boundary, so the mantissa is
					// capped at 63 to fit the field.
					dur = Math.Min(63, (int)Math.Round((durInClocks / (1L << exp))));
				}
				mTrigRegCommonBFs.Field(TrigBF.Duration).Value = dur;
				mTrigRegCommonBFs.Field(TrigBF.Exp).Value = exp;
			}

			if (PropertyChangePending(TriggerPropertyChanged.TrigOutSrc) == true)
			{
				// The delegate has to know every source in the supported list, otherwise the
				// mapping throws here.
				mTrigRegCommonBFs.Field(TrigBF.TrigOutSelect).Value = mMapTriggerSourceDelegate(mTrigSrc);
			}

			// Pending flags are cleared only after every field has been written, so the next
			// update sees only new changes.
			ClearPropertyChangePending(TriggerPropertyChanged.All);
		}

		/// <summary>
		/// Returns an array of TriggerSources the Trigger object supports.
		/// </summary>
		/// <param name="which">Trigger1-Trigger4?</param>
		/// <returns>A list of sources the object supports.</returns>
		protected static TriggerSource[] CommonTriggerSupportedSources(LogicalTrigger which)
		{
			// Only Trigger1 to Trigger4 have default source lists; the other triggers need the
			// constructor that takes explicit sources.
			switch (which)
			{
				case Trigger.LogicalTrigger.Trigger1:
					return mCommonTriggerSources1;
				case Trigger.LogicalTrigger.Trigger2:
					return mCommonTriggerSources2;
				case LogicalTrigger.Trigger3:
					return mCommonTriggerSources3;
				case LogicalTrigger.Trigger4:
					return mCommonTriggerSources4;
				default:
					// Reached for Trigger5 and higher when the short constructor is used.
					throw new InternalApplicationException(string.Format("Unsupported LogicalTriggers ({0})", which));
			}
		}

		/// <summary>
		/// Maps a TriggerSource enumeration to an integer value the hardware uses to
		/// source a trigger from.
		/// </summary>
		/// <param name="source">Which signal the trigger should be sourced from such as Immediate, Bus, Software1-2, Hardware1-4 or Off</param>
		/// <returns>Integer value corresponding to the source that accepts a sepcific TriggerSource enumeration and outputs a selection.</returns>
		protected static Int32 CommonTriggerSourceToSelect(Trigger.TriggerSource source)
		{
			// These select values are the ones written to the TrigOutSelect bit field.
			switch (source)
			{
				case TriggerSource.Immediate:
					return 0;
				case TriggerSource.Bus:
					return 1;
				case TriggerSource.Software1:
					return 2;
				case TriggerSource.Software2:
					return 3;
				case TriggerSource.Hardware1:
					return 4;
				case TriggerSource.Hardware2:
					return 5;
				case TriggerSource.Hardware3:
					return 6;
				case TriggerSource.Hardware4:
					return 7;
				case TriggerSource.Off:
					return SELECT_NO_SOURCE;
				default:
					throw new InternalApplicationException(string.Format("Unsupported TriggerSource ({0}), should have been detected in Validate()", source));
			}
		}
		#endregion Internal
	}

	#region Support Structures for development of the module driver.
	/// <summary>
	/// This structure is used with development of a live system prototype.
	/// </summary>
	public struct CommonRegAddr
	{
		public const int VersionSlotReg = 0x430;
		public const int RfShadowBufAddr = 0x800;
		public const int FlashBufAddr = 0x1000;
		public const int ABusBufAddr = 0x2000;

		/// <summary>
		/// A ENUM used in the developement stage, kind of a live prototype.
		/// </summary>
		public eCommonReg eRegEnum;

		/// <summary>
		/// The register address associated to the enumerator.
		/// </summary>
		public Int32 addr;

		/// <summary>
		/// Simple constructor for development of the system.
		/// </summary>
		/// <param name="reg">The ENum itself.</param>
		/// <param name="addr">The Register address.</param>
		public CommonRegAddr(eCommonReg reg, Int32 addr)
		{
			this.eRegEnum = reg;
			this.addr = addr;
		}
	}
	#endregion
}
