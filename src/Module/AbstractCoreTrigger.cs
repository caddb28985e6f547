using Agilent.ModularInstruments.Core.Settings;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Trigger;
using System;

namespace Agilent.ModularInstruments.Core.Module
{
	/// <summary>
	/// This abstract class provides most of the functionality for a set of trigger.  It is implementation specific, and
	/// new targets using a variation of this trigger unit would simply extend this class.
	/// </summary>
	public abstract class AbstractCoreTrigger : SettingsBase, ICoreTrigger, ICoreSettings, IOutputTrigger, IInputTrigger
	{
		/// <summary>
		/// The module that owns this trigger. The constructor stores it as given, and it is not
		/// used again in this class.
		/// </summary>
		protected ICoreModule mModuleBase;

		protected double mDuration;
		protected bool mInvert;
		protected TriggerMode mMode;
		protected TriggerDirection mDirection;
		protected TriggerPolarity mPolarity;
		protected TriggerSource mTrigSrc;
		protected TriggerTimeoutMode mTimeoutMode;
		protected Int32 mTimeout;
		/// <summary>
		/// Holds the output source while the trigger is disabled, so that enabling again can
		/// restore it.
		/// </summary>
		protected TriggerSource mTriggerSourceMomento;

		protected bool mEnabled;

		/// <summary>
		/// defines all possible properties that are software changeable that need to be commited to the
		/// instrument.  The interface will automatically update the instrument with new settings when
		/// each property is set.  
		/// </summary>
		[Flags]
		protected enum TriggerPropertyChanged : UInt32
		{
			/// <summary>
			/// Every bit is set, so passing this marks all trigger properties, including any bits
			/// added later, as pending.
			/// </summary>
			All = 0xffffffff,

			Threshold = 1 << 0,
			Invert = 1 << 1,
			InputTermination = 1 << 2,
			Direction = 1 << 3,
			Mode = 1 << 4,
			Duration = 1 << 5,
			Edge = 1 << 6,
			TrigOutSrc = 1 << 7,
			OutputDriveEnable = 1 << 8,
			PxiTrigSelect = 1 << 9,

			TimeoutMode = 1 << 10,
			Timeout = 1 << 11,

			Enabled = 1 << 12

		};

		/// <summary>
		/// The name comes from the description attribute of the trigger id when the trigger is
		/// constructed.
		/// </summary>
		private readonly string mName; // read-only - class is intended to be portable to other instrument types where name won't possibly change
		private string mUser;

		private readonly PropertyLimits<double> mTrigDurationLimitsSeconds;

		/// <summary>
		/// This constructor builds a TriggerSettings unit which need to use a AbstractCoreModule with a 
		/// private AbstractCoreModuleHardwarePropertyInfo instance, reflecting the exact get/set
		/// methods for a given target machine.
		/// </summary>
		/// <param name="id">The id of the trigger.  Id must be unique for each module function supporting AIO.</param>
		/// <param name="moduleBase">The module derived class that contains a AbstractCoreModule</param>
		protected AbstractCoreTrigger(LogicalTrigger id, ICoreModule moduleBase) : this(id, new PropertyLimits<double>(0, 1000), moduleBase)
        {
            ErrorLog = moduleBase.ErrorLog;
        }

		/// <summary>
		/// This constructor builds a TriggerSettings unit which need to use a AbstractCoreModule with a 
		/// private AbstractCoreModuleHardwarePropertyInfo instance, reflecting the exact get/set
		/// methods for a given target machine.
		/// </summary>
		/// <param name="id">The id of the trigger.  Id must be unique for each module function supporting AIO.</param>
		/// <param name="moduleBase">The module derived class that contains a AbstractCoreModule</param>
		protected AbstractCoreTrigger(LogicalTrigger id, PropertyLimits<double> durationLimitsSeconds, ICoreModule moduleBase)
		{
			// The limits object is stored as given, not copied, so later changes to it affect
			// Duration validation.
			this.mModuleBase = moduleBase;
			ErrorLog = moduleBase.ErrorLog;

			this.TriggerId = id;
			this.mName = Agilent.ModularInstruments.Utility.Description.GetAttribute(id);
			this.mTrigDurationLimitsSeconds = durationLimitsSeconds;

			// Defaults are Ignore with a timeout of 100. Other fields keep their CLR defaults
			// until ResetProperties runs.
			this.mTimeoutMode = TriggerTimeoutMode.Ignore;
			this.mTimeout = 100;

			mUser = String.Empty;
		}

		public virtual string Name
		{
			get 
			{
				return mName;
			}
		}

		public virtual string User
		{
			get
			{
				return mUser;
			}
			set
			{
				mUser = value;
			}
		}

		public LogicalTrigger TriggerId { get; private set; }

		// Output Only
		public virtual Double Duration
		{
			get { return this.mDuration; }
			set 
			{
				// Validation runs before the value is stored, so an out-of-range duration never
				// becomes pending.
				mTrigDurationLimitsSeconds.CheckValidity(value, "Duration", ErrorLog);
				this.SetIfPropertyChanged(ref this.mDuration, value, TriggerPropertyChanged.Duration);
			}
		}

		public virtual double[] DurationLimits
		{
			// Returns a fresh two-element array [minimum, maximum] on every call.
			get {return new double[]{mTrigDurationLimitsSeconds.Minimum, mTrigDurationLimitsSeconds.Maximum};}
		}

		// Output Only
		public virtual bool Invert
		{
			get { return this.mInvert; }
			
			set { this.SetIfPropertyChanged(ref this.mInvert, value, TriggerPropertyChanged.Invert); }
		}

		// Input / Output
		public virtual TriggerMode Mode 
		{
			get { return this.mMode; }
			
			set{this.SetIfPropertyChanged(ref this.mMode, value, TriggerPropertyChanged.Mode);}
		}

		// Input / Output
		public virtual TriggerDirection Direction 
		{
			get { return this.mDirection; }

			set { this.SetIfPropertyChanged(ref this.mDirection, value, TriggerPropertyChanged.Direction);}
		}

		public virtual bool Enabled 
		{
			get { return this.mEnabled; }
			
			set
			{
				// A change to Enabled marks the Enabled bit. Hardware updates therefore follow
				// that flag.
				if(this.SetIfPropertyChanged(ref this.mEnabled, value, TriggerPropertyChanged.Enabled))
				{
					if (value == true)
					{
						//This section may set OutputPortSource TrigOutSrc to the value it already is.  This will cause it
						//not to set the value, so a call to the hardware should be forced.
						if (mTriggerSourceMomento != TriggerSource.Off)
						{
							OutputPortSource = mTriggerSourceMomento;
						}
					}
					else
					{
						// Save the source before switching it off so that a later enable can
						// restore it. Switching off also sets mEnabled to false through
						// OutputPortSource.
						mTriggerSourceMomento = OutputPortSource;
						OutputPortSource = TriggerSource.Off;
					}
				}
			}
		}


		// Input / Output
		public virtual TriggerPolarity Polarity 
		{
			get { return this.mPolarity; }
			
			set { this.SetIfPropertyChanged(ref this.mPolarity, value, TriggerPropertyChanged.Edge); }
		}



		#region SwtTriggerInput methods/properties
		/// <summary>
		/// Input-only features throw unless a derived trigger overrides them.
		/// </summary>
		public virtual TriggerTermination InputTermination
		{
			get {throw new NotImplementedException("InputTermination is not supported by " + this.GetType().Name);}
			set {throw new NotImplementedException("InputTermination is not supported by " + this.GetType().Name);}
		}		//input only
			
		public virtual double Threshold
		{
			get { throw new NotImplementedException("Threshold is not supported by " + this.GetType().Name); }
			set { throw new NotImplementedException("Threshold is not supported by " + this.GetType().Name); }
		}						//input only
		public virtual double[] ThresholdLimits
		{
			get { throw new NotImplementedException("ThresholdLimits is not supported by " + this.GetType().Name); }
		}	// input only
		#endregion SwtTrigger


		#region SwtTriggerOutput methods/properties
		/// <summary>
		/// Sets the state of the TRIG_OUT port on the FCE.
		/// </summary>
		public virtual bool OutputDriveEnabled
        {
            get { throw new NotImplementedException("OutputDriveEnabled is not supported by " + this.GetType().Name); }
            set { throw new NotImplementedException("OutputDriveEnabled is not supported by " + this.GetType().Name); }
        }

		/// <summary>
		/// If this is an output PXI trigger, it lets you select which PXI trigger the signal will go to.
		/// For X2400, this is not supported.
		/// </summary>
		public virtual PxiTrigger PxiTriggerSelect
		{
			get { throw new NotImplementedException("PxiTriggerSelect is not supported by " + this.GetType().Name); }
			set { throw new NotImplementedException("PxiTriggerSelect is not supported by " + this.GetType().Name); }
		}



		/// <summary>
		/// Selects the internal trigger source for the trigger output.  The value must be a computed value in the module unit.
		/// </summary>
		public TriggerSource OutputPortSource
		{
			get { return this.mTrigSrc; }
			set 
			{
				// The Enabled flag follows the source directly: any source except Off counts as
				// enabled.
				this.SetIfPropertyChanged(ref this.mTrigSrc, value, TriggerPropertyChanged.TrigOutSrc);
				// This assignment bypasses change tracking, so the Enabled setter's restore and
				// save logic does not run here.
				this.mEnabled = (value != TriggerSource.Off);
			}
		}

		#endregion SwtTriggerOutput

		#region ICoreSettings

		public TriggerTimeoutMode TimeoutMode
		{
			get { return this.mTimeoutMode; }
			set { this.SetIfPropertyChanged(ref this.mTimeoutMode, value, TriggerPropertyChanged.TimeoutMode); }
		}

		public Int32 Timeout
		{
			get { return this.mTimeout; }
			set { this.SetIfPropertyChanged(ref this.mTimeout, value, TriggerPropertyChanged.Timeout); }
		}

		#endregion ICoreSettings


        public virtual void GenerateTrigger()
        {
            throw new NotImplementedException("GenerateTrigger() is not supported by " + this.GetType().Name); 
        }

		/// <summary>
		/// Sets all properties in the settings class to an initial value.  For instruments that support a preset command,
		/// It might be a good iidea to always use this call after preset.
		/// </summary>
		public override void ResetProperties()
		{
			// These values go through the change-tracked setters, so values that are already equal
			// are not marked. The call below marks everything regardless.
			this.Duration = 1.0e-6;
			this.Invert = false;
			this.Mode = TriggerMode.Edge;
			this.Polarity = TriggerPolarity.RisingEdge;
			this.Direction = TriggerDirection.Input;
			// Setting the source to Off also clears mEnabled.
			this.OutputPortSource = TriggerSource.Off;

			//For some properties like TriggerMode, if the updated value is the same as the current value,
			//the update will not occur.  To avoid this, set all properties pending and update all rather
			//than update them individually as is typically done in the properties above.
			this.SetPropertyChangePending(TriggerPropertyChanged.All);
		}

		public override void Validate()
		{
            // An enabled output must have a source. This condition can only arise if mEnabled and
            // mTrigSrc are set apart from the OutputPortSource setter.
            if (this.Enabled && (this.Direction == TriggerDirection.Output) && (this.OutputPortSource == TriggerSource.Off))
            {
                this.ErrorLog.ThrowException(new ValidateFailedException(String.Format("Trigger {0} is enabled as an output and source is 'Off'",Name)));
            } 
		}

		#region SettingsBase overrides (pacakge visible)

		/// <summary>
		/// Trigger bits are cast into the shared CorePropertyChanged space. Their values must stay
		/// compatible with how SettingsBase stores pending bits.
		/// </summary>
		protected bool SetIfPropertyChanged<T>(ref T memberVar, T newValue, TriggerPropertyChanged bit)
		{
			return base.SetIfPropertyChanged(ref memberVar, newValue, (CorePropertyChanged)bit);
		}

		protected void SetPropertyChangePending(TriggerPropertyChanged bit)
		{
			base.SetPropertyChangePending((CorePropertyChanged)bit);
		}

		protected void ClearPropertyChangePending(TriggerPropertyChanged bit)
		{
			base.ClearPropertyChangePending((CorePropertyChanged)bit);
		}

		protected virtual bool PropertyChangePending(TriggerPropertyChanged bit)
		{
			return base.PropertyChangePending((CorePropertyChanged)bit);
		}

		#endregion SettingsBase overrides


        public abstract String TriggerType { get; }

        public abstract TriggerSource[] SupportedOutputPortSource { get; }
	}
}
