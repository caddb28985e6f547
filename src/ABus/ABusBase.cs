using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Settings;
using Agilent.ModularInstruments.Core.Utility;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Agilent.ModularInstruments.Core.ABus
{
    // !!! This class is for shared use between M9300A switch modules
    //  and M9210A/M9410A RF modules


    // -- Summary -- 

    // ABusBase is a base class for other classes that must 
    //  capture node data from an ABus converter inside the module.

    // All inheriting classes support a property in which you set a
    //  capture node.  Other classes may provide a publicly accessible node
    //  field that is strongly typed with an enumeration that indicates all
    //  the purposely defined nodes that are supported for capture from that module.

    // The NodeInfo class provides a set of attributes for a given node: name, enumeration index, scale factor,
    //  units, and offset.  It is used internally to drive the processing of node data.

    // The infrastructure within ABusBase processes the raw A-Bus data and converts it to engineering units
    // in such a manner that the engineering units are valid for the node that was captured.

    // The infrastructure within ABusBase supports single samples (averages) and multiple samples.
    //
    // - When a single sample is captured and read, then the captured value is automatically stored.
    // - Whether the capture has 1 sample or multiple samples the captured values are stored as an array.

    // The approach in ABusBase has accomodation for code that will use callbacks
    //  and asynchronous programming.
    //
    // - When driver code captures single samples, then you can set a callback to the ABusBase.SingleSampleCompleteDelegate.
    //     This callback will be called by the ABusBase infrastructure when the most recent
    //     capture has completed.
    // - When driver code captures multiple samples, then you can set a callback to the ABusBase.MultipleSamplesCompleteDelegate.
    //     This callback will be called by the ABusBase infrastructure when the most recent
    //     capture has completed.

    //  AnyPropertyChangePending  -- <returns> true if node or averages or #samples or sample period has changed
    //                               or a capture start is pending.
    //
    //  StartCaptureOnApply  -- sets/gets a boolean that says start a capture when ApplyRegValuesToHw is called.
    //                          This settings property is reset by ResetProperties().
    //
    //  ResetProperties -- resets the Averages, Samples, and ADCSamplePeriod to the minimum allowed values.
    //                      and resets StartCaptureOnApply to false.
    //
    //  AnyRegSettingsDirty -- <returns> true if ABus register settings are dirty or start-capture-on-apply.
    //
    //  ClearDirtyRegSettings -- clears the base dirty settings and the ABus register dirty flags.

    //  MeasDuration -- gets the measurement duration IN SECONDS for the given capture.  This is equal to 
    //          Averages * Samples * ADCSamplePeriod * <time of each 200MHz clk>.
    public class ABusBase : SettingsBase, IABusAccess
    {
        // Converts a scaled reading into the units of the node.
        public delegate double ConversionRoutine(double reading);

        // A capture can be performed asynchronously. This delegate will be called when the single sample capture is complete
        private SingleSampleCompleteDelegate mSingleSampleCompleteDelegate;

        // A capture can be performed asynchronously. This delegate will be called when the multiple sample capture is complete
        private MultipleSamplesCompleteDelegate mMultipleSamplesCompleteDelegate;

        private const UInt32 MINIMUM_SAMPLE_PERIOD = 800;
        private const UInt32 MAXIMUM_SAMPLE_PERIOD = 65535;
        private const UInt16 MAX_NUM_SAMPLES = 2048;

        // Note that these variables are the "stored" values. The actual values are: mNumAvgs+1, mNumSamples+1, mSamplePeriod+1.
        private UInt32 mNumAvgs;
        private UInt16 mNumSamples = 0;
        private UInt32 mSamplePeriod200MhzClks = MINIMUM_SAMPLE_PERIOD; // sample perio in 200MHz clks
        private Boolean mStartCapture;

        private readonly PropertyLimits<UInt32> mAverageLimits = new PropertyLimits<UInt32>(1, 65536);
        private readonly PropertyLimits<UInt32> mSamplePeriodLimits = new PropertyLimits<UInt32>(MINIMUM_SAMPLE_PERIOD, MAXIMUM_SAMPLE_PERIOD);
        private readonly PropertyLimits<UInt16> mSamplesLimits = new PropertyLimits<UInt16>(1, MAX_NUM_SAMPLES);

        protected Boolean mABusRegSettingsDirtyCarrier = true;
        protected Boolean mABusRegSettingsDirtySlug = true;
        protected Boolean mIsSettlingNeeded = true;

        /// <summary>
        /// The NodeInfo provides attributes for a given node: name, enumeration index, scale factor, units, and offset
        /// </summary>
        protected class NodeInfo
        {
            // Driver Methods
            public void Set(Type enumType, Int32 enumValue, float scaling, float offset, string units, ConversionRoutine routine)
            {
                Name = Enum.GetName(enumType, enumValue) ?? string.Empty;
                EnumType = enumType;
                EnumValue = enumValue;
                Scaling = scaling;
                Offset = offset;
                Units = units;
                Convert = routine;
            }

            // Driver Fields
            public string Name { get; set; }
            public Type EnumType { get; set; }
            public Int32 EnumValue { get; set; }
            public float Scaling { get; set; }
            public float Offset { get; set; }
            public string Units { get; set; }
            public ConversionRoutine Convert { get; set; }
        }
        protected NodeInfo[] mNodeInfoArrayCarrier;
        protected NodeInfo[] mNodeInfoArraySlug;

        // We use a semaphore to ensure that only 1 I/O thread at a time can be capturing
        protected readonly Dictionary<string, NodeInfo> mNodeInfoMap = new Dictionary<string, NodeInfo>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// The initial and maximum count are both 1, so this acts as an ownership token for the
        /// bus. It is not tied to a thread, so one thread can start a capture and another can
        /// release it.
        /// </summary>
        private readonly Semaphore mSemaphore = new Semaphore(1, 1);

        // Acquire a common mod    ule register object... created by subclass.
        private readonly CommonReg mCommonReg;

        // This is a resource we need in routines called from driver internals
        protected ICoreModule mModule;

        // Holds an error from the most recent capture until a result is read
        private Exception mCachedCaptureException;

        // this is information about the current capture we started...
        //  We remember it so that when the capture (sometime past when it was started) is
        //  done then we can process the raw results.
        //  This data structure is cached away while we capture and is needed
        //  in some methods below... so we keep is as a class variable for now.
        private struct CurrentCaptureInfo
        {
            public double mDurationSecs;
            public Int32 mTimeoutMillisecs;
            public UInt32 mSamplesCollected;
            public UInt32 mAveragesPerSample;
            public Boolean mIsPolling;
        };
        private CurrentCaptureInfo mCurrentCaptureInfo = new CurrentCaptureInfo();

        // These are 2 data items defined and maintained here... the one is for
        //  the Last Single Sample that was read from the ABus node
        //  and the other is the Array of RF doubles we hold
        private Double mLastSingleSampleResult = 0.0;
        private Double[] mLastMultiSampleResult;
        //  and these are the max and min values of the array we read from the CTF node
        private Double mLastMultiSampleResultMax = 0.0;
        private Double mLastMultiSampleResultMin = 0.0;
        private Int32[] mLastMultiSampleResultUnscaled;
        

        // For 2-Slug converters, the hardware will allow us to select either the RF group or
        //  the Carrier group... but not both.  
        protected IBitField mBfRfNode;                 // this the this a generic "node"
        private readonly IRegister mRegRfNode;          // this is the register for the "node". It is null for 1-Slug converters
        private readonly Double mAdcInputVoltsAtFullScale;  // e.g. 2.0

        #region Constructor

        // The register objects that select the RF node are created by the module specific class and passed in here.
        protected ABusBase(ICoreModule modulebase, IBitField RfAbusSelectBF, IRegister RfAbusSelectReg, Double AdcInputVoltsAtFullScale)
        {
            mBfRfNode = RfAbusSelectBF;                 // this the this a generic "node"
            mRegRfNode = RfAbusSelectReg;          // this is the register for the "node". It may be null.
            mAdcInputVoltsAtFullScale = AdcInputVoltsAtFullScale;

            mModule = modulebase;
            mCommonReg = mModule.CommonReg;
            if (mCommonReg == null)
            {
                throw new InternalApplicationException("registers must be created before ABus is created");
            }

            // This ABUS object must listen for the module's AbusCaptureCompleteEvent so we
            //   can grab and process the data when the pod has completed
            mModule.CoreEvents.ABusCollectionComplete += new EventHandler(AbusCaptureCompleteInterruptHandler);

            // Reset runs after the handler is attached, so everything it triggers sees a fully
            // wired object.
            Reset(true);// must happen after ABusCaptureCompleteInterruptHandler declared and added as listed
        }

        public override void Reset(Boolean SetDefaultRegValues)
        {
            if (SetDefaultRegValues)
                SetPropertyChangePending(PropertyChanged.All);

            base.Reset(SetDefaultRegValues);
        }

        #endregion

        #region Properties

        public SingleSampleCompleteDelegate SingleSampleCompleteDelegate
        {
            get { return mSingleSampleCompleteDelegate; }
            set { mSingleSampleCompleteDelegate = value; }
        }

        public MultipleSamplesCompleteDelegate MultipleSamplesCompleteDelegate
        {
            get { return mMultipleSamplesCompleteDelegate; }
            set { mMultipleSamplesCompleteDelegate = value; }
        }
        #endregion

        /// <summary>
        /// True when the carrier node selection currently routes the RF nodes to the converter.
        ///  Derived classes that support carrier nodes override this.
        /// </summary>
        protected virtual Boolean CarrierIsSelectingRfNodes
        {
            get { throw new NotImplementedException(); } 
        }

        #region IABusAcess methods and properties

        /// <summary>
        /// This method is a synchronous way to get a single sample result after a capture was started.
        ///  On loss of software control it will throw a HardwareTimeoutException.
        /// </summary>
        /// <param name="units">The node's units</param>
        /// <returns>The node value</returns>
        private Double LastSingleSampleResult(out string units)
        {
            try
            {
                // Wait for the known capture to complete.  Normal logic inside ABusBase would allow
                // the mCurrentCaptureInfo information to be updated, etc.  We don't want that right
                // here... since we just want to wait for the current and then maybe it'll be processed.
                WaitOnSemaphore(mCurrentCaptureInfo.mTimeoutMillisecs, "Timeout waiting for ABus capture results. ");

                // Check if the capture had a problem...if so return via an exception
                if (mCachedCaptureException != null)
                {
                    Exception e = mCachedCaptureException;
                    mCachedCaptureException = null;
                    throw e;
                }

                Double result = mLastSingleSampleResult;

                if (CarrierIsSelectingRfNodes)
                {
                    units = mNodeInfoArraySlug[GetCurrentCaptureNode_Slug].Units;
                }
                else
                {
                    units = mNodeInfoArrayCarrier[GetCurrentCaptureNode_Carrier].Units;
                }
                return result;
            }
            finally
            {
                ReleaseABus();
            }
        }

        /// <summary>
        /// This method is a synchronous way to get a multiple-sample result after a capture was started.
        ///  On loss of software control it will throw a HardwareTimeoutException.
        /// </summary>
        /// <param name="min">The minimum value from the capture</param>
        /// <param name="max">The maximum value from the capture</param>
        /// <param name="units">The node's units</param>
        /// <returns>An array of the node's captured values</returns>
        private Double[] LastMultipleSampleResult(out Double min, out Double max, out string units)
        {
            try
            {
                // Wait for the known capture to complete.  Normal logic inside ABusBase would allow
                // the mCurrentCaptureInfo information to be updated, etc.  We don't want that right
                // here... since we just want to wait for the current and then maybe it'll be processed.
                WaitOnSemaphore(mCurrentCaptureInfo.mTimeoutMillisecs, "Timeout waiting for ABus capture results. ");

                // Check if the capture had a problem...if so return via an exception
                if (mCachedCaptureException != null)
                {
                    Exception e = mCachedCaptureException;
                    mCachedCaptureException = null;
                    throw e;
                }

                Double[] result = CreateCopyOfDataArray();

                min = mLastMultiSampleResultMin;
                max = mLastMultiSampleResultMax;

                if (CarrierIsSelectingRfNodes)
                {
                    units = mNodeInfoArraySlug[GetCurrentCaptureNode_Slug].Units;
                }
                else
                {
                    units = mNodeInfoArrayCarrier[GetCurrentCaptureNode_Carrier].Units;
                }
                return result;
            }
            finally
            {
                ReleaseABus();
            }
        }

        private Double[] CreateCopyOfDataArray()
        {
            // Make and return a copy of the array they want to mess around with
            Int32 numBytes = mLastMultiSampleResult.Length;
            Double[] result = new Double[numBytes];
            // BlockCopy counts in bytes, so the length is the element count times 8.
            Buffer.BlockCopy(
                mLastMultiSampleResult,   // src
                0,                        // srcOffset
                result,                   // dst
                0,                        // dstOffset
                numBytes * sizeof(Double));  // num bytes in src
            return result;
        }


        /// <summary>
        /// Once all the capture and measurement parameters are set into the driver instance
        ///  for the module, then this command starts a capture with those parameters.
        /// </summary>
        public void StartCapture()
        {
            // As a courtesy, this method ensures that the driver settings are updated
            if (AnyPropertyChangePending) UpdateRegValues(false);

            // Get the mutex that will be released when the capture is complete... When this
            //  acquire-mutex succeeds, we know that the ABus is already idle.
            if (!AcquireABus(1000))
            {
                throw new SoftwareTimeoutException("Failed to get Mutext to start ABus Capture after 1000 mS");
            }
            try
            {
                mStartCapture = true;

                // This should start the capture on the pod
                ApplyRegValuesToHw(false);
            }
            catch
            {
                ReleaseABus();
                throw;
            }
        }

        /// <summary>
        /// If this "settings property" is set True, then when ApplyRegValuesToHw is called then a
        ///  capture will be started after the register values are applied.
        /// </summary>
        public Boolean StartCaptureOnApply
        {
            get
            {
                return mStartCapture;
            }
            set
            {
                mStartCapture = value;
            }
        }

        /// <summary>
        /// This class calculates how long a capture will take using this equation:
        /// duration = #samples * #averages * sample period * time of one 200MHz clk (5ns)
        /// </summary>
        public double MeasDuration
        {
            get
            {
                // Each factor is converted to double before multiplying, so the product cannot
                // overflow integer math. For example, 1 sample, 1 average and 800 clocks give 800
                // * 5e-9 = 4 us.
                return Samples * (double)Averages * (double)ADCSamplePeriod * 5e-9;
            }
        }

        public UInt32 Averages
        {
            get
            {
                return mNumAvgs + 1;
            }
            set
            {
                mAverageLimits.CheckValidity(value, "Averages", ErrorLog);
                // The range check runs before the subtraction, so value - 1 cannot wrap from 0.
                // Whether an out-of-range value is still stored depends on how CheckValidity
                // reports to the ErrorLog.
                SetIfPropertyChanged(ref mNumAvgs, value - 1, PropertyChanged.NumAvgs);
            }
        }

        public UInt32 ADCSamplePeriod
        {
            get
            {
                // A-Bus samples at 200 MHz, sample period will be from 800 to 65535
                return (UInt16)(mSamplePeriod200MhzClks + 1);
            }
            set
            {
                mSamplePeriodLimits.CheckValidity(value, "ADC Sample Period", ErrorLog);

                SetIfPropertyChanged(ref mSamplePeriod200MhzClks, (UInt16)(value - 1), PropertyChanged.SamplePeriod);
            }
        }

        public UInt32 MaxSamples
        {
            get
            {
                return MAX_NUM_SAMPLES;
            }
        }

        public UInt16 Samples
        {
            get
            {
                return (UInt16)(mNumSamples + 1);
            }

            set
            {
                mSamplesLimits.CheckValidity(value, "Samples", ErrorLog);
                // The same rule as Averages applies: Samples 1..2048 is stored as 0..2047 and
                // written to the SmplCount field.
                SetIfPropertyChanged(ref mNumSamples, (UInt16)(value - 1), PropertyChanged.NumSamples);
            }
        }
        #endregion IABusAcess methods and properties



        #region protected methods

        /// <summary>
        /// This method Reads the selected A-Bus node at a specified number of averages.
        /// This method is synchronous... i.e. it blocks until the read is performed and the results can be returned
        /// </summary>
        /// <param name="averages">Number of averages to take when reading.</param>
        /// <param name="units">The node's units</param>
        /// <returns>The A-Bus ADC reading</returns>
        protected Double ReadABusNode(UInt16 averages, out string units)
        {
            ADCSamplePeriod = ABusBase.MINIMUM_SAMPLE_PERIOD;
            Averages = averages;
            Samples = 1;

            // Do the A-Bus measurement start sequence and wait for data to be available.
            StartCapture();

            return LastSingleSampleResult(out units);
        }

        /// <summary>
        /// This method Reads the selected A-Bus node at a specified measurement resolution.
        /// This method is synchronous... i.e. it blocks until the read is performed and the results can be returned
        /// </summary>
        /// <param name="adcSamplePeriod">The A-Bus resolution (sample period) to use when reading.</param>
        /// <param name="averages">Number of averages to take when reading.</param>
        /// <param name="samples">Number of samples to take when reading.</param>
        /// <returns>The A-Bus ADC readings</returns>
        protected Double[] ReadABusNode(UInt16 adcSamplePeriod, UInt16 averages, UInt16 samples, out Double min, out Double max, out string units)
        {

            ADCSamplePeriod = adcSamplePeriod;
            Averages = averages;
            Samples = samples;

            // Do the A-Bus measurement start sequence and wait for data to be available.
            StartCapture();

            return LastMultipleSampleResult(out min, out max, out units);
        }

        /// <summary>
        /// Given the type of an enum, this method creates an array of NodeInfo objects that define:
        ///  name, enum, scale, offset, units and has default processing for unexpected nodes.
        /// </summary>
        /// <param name="nodeEnum"></param>
        /// <param name="nodeInfoArray"></param>
        protected void CreateAndInitializeNodeInfoArray(Type nodeEnum, out NodeInfo[] nodeInfoArray )
        {
            //since the values may not be zero based, start at the maximum value
            Array enumValues = Enum.GetValues(nodeEnum);
            int max_enum_value = 0;
            foreach (int enum_value in enumValues)
            {
                if (enum_value > max_enum_value)
                    max_enum_value = enum_value;
            }

            nodeInfoArray = new NodeInfo[max_enum_value + 1]; 
            for (int i = 0; i <= max_enum_value; i++)
            {
                var info = new NodeInfo();
                // Defaults are scaling 1, offset 0, units "V" and no conversion, so the reading is
                // reported in converter volts. Derived classes adjust the entries afterwards.
                info.Set(nodeEnum, i, 1, 0, "V", null); // defaults
                nodeInfoArray[i] = info;
                if (!string.IsNullOrEmpty(info.Name))
                {
                    // The map ignores case, so names differing only in case share one entry and
                    // the last one wins. The carrier and RF enums also share this single map.
                    mNodeInfoMap[info.Name] = info;
                }
            }
        }
        #endregion protected methods

        #region semaphore
        /// <summary>
        /// Acquires the semaphore that excludes other captures from the ABus.
        /// </summary>
        /// <param name="timeoutMillis"></param>
        private bool AcquireABus(int timeoutMillis)
        {
           return mSemaphore.WaitOne(timeoutMillis);
        }

        /// <summary>
        /// Releases the semaphore that excludes other captures from the ABus.
        /// </summary>
        private void ReleaseABus()
        {
            // I have put this code in a try/catch in case we throw an exception here.  We
            //  have had several cases where the mutex was "mistakenly" released when WaitOne
            //  hadn't been called first (and so on the second try to release the unlocked the
            //  mutex.. it complained about a double-call to release.

            try
            {
                // Net effect is that the semaphore always ends with a count of 1. If it was free,
                // WaitOne(0) takes it and Release returns 0, so the second Release is skipped. If
                // it was held, WaitOne(0) fails and a single Release frees it. A Release on an
                // already-full semaphore would throw SemaphoreFullException.
                if (mSemaphore.WaitOne(0))
                {
                    // The WaitOne(0) (to check value) will increment the count.
                    // Release twice if we release properly.  If not, then this
                    //  function was called when it shouldn't be... so do not compensate
                    // for eith mistake.
                    if (mSemaphore.Release() > 0)
                    {
                        mSemaphore.Release();
                    }
                }
                else
                {
                    // If it says we don't have the mutex... we must... so release it.
                    // This else is unexpect, but this call may "slip through" 
                    mSemaphore.Release();
                }
            }
            catch
            {
                // It is tough to test this... so lets not throw exceptions on this low level event
            }
        }


        /// <summary>
        /// True if any settings property changed or a capture start is pending.
        /// </summary>
        public override Boolean AnyPropertyChangePending
        {
            get { return base.AnyPropertyChangePending || mStartCapture; }
        }

        /// <summary>
        /// Wait until the Abus operation indicates complete. Throw a HardwareTimeoutException if the
        /// instrument fails to respond applicably.
        /// </summary>
        private void WaitOnSemaphore(int timeoutMillisecs, string errorString)
        {
            if (!AcquireABus(timeoutMillisecs))
            {
                throw new HardwareTimeoutException(string.Format("{0} Waited:{1} mS", errorString, timeoutMillisecs));
            }
        }
        #endregion semaphore


        #region SettingsBase members
        /// <summary>
        /// This routine resets several settings properties:  Averages, Samples, ADCSamplePeriod and
        ///  StartCaptureOnApply to known values.
        /// </summary>
        public override void ResetProperties()
        {
            Averages = 1;
            Samples = 1;
            ADCSamplePeriod = MINIMUM_SAMPLE_PERIOD;
            StartCaptureOnApply = false; // false means do not start capture at next "Apply"
            ReleaseABus();
        }

        public override void ResetDefaultRegValues()
        {
            // This class does not manage default regs... UpdateRegValues does all of our reg stuff
        }

        public override void Validate()
        {
            // Nothing to check
        }

        /// <summary>
        /// True if the ABus register settings are dirty or a capture start is pending.
        /// </summary>
        public override Boolean AnyRegSettingsDirty
        {
            get { return mABusRegSettingsDirtyCarrier || mABusRegSettingsDirtySlug || mStartCapture; }
        }

        public override void ClearDirtyRegSettings()
        {
            base.ClearDirtyRegSettings();
            mABusRegSettingsDirtyCarrier = false;
            mABusRegSettingsDirtySlug = false;
        }

        /// <summary>
        /// This method writes the changed settings into the register values
        /// </summary>
        public override void UpdateRegValues(Boolean ForceApply)
        {
            // This forces all change pending to be true... that THEN makes the code below
            //  update all the module's registers touched by this class.
            if (ForceApply) SetPropertyChangePending(PropertyChanged.All);

            // See if we need to write the A-Bus control register for the Carrier
            if (PropertyChangePending(PropertyChanged.CarrierNode))
            {
                mCommonReg.ABusCntrl.Field(ABusCntrlBF.Select).Value = this.NodeAsInt_Carrier;
                ClearPropertyChangePending(PropertyChanged.CarrierNode);
                mABusRegSettingsDirtyCarrier = true;
                mIsSettlingNeeded = true;
            }

            // See if we need to write the sample count (Number of samples) field
            if (PropertyChangePending(PropertyChanged.NumSamples))
            {
                mCommonReg.ABusCntrl.Field(ABusCntrlBF.SmplCount).Value = this.mNumSamples;
                ClearPropertyChangePending(PropertyChanged.NumSamples);
                mABusRegSettingsDirtyCarrier = true;
            }

            // See if we need to write the ABusSmplPer (ADC sample rate and Sum count) registers
            if (PropertyChangePending(PropertyChanged.NumAvgs))
            {
                mCommonReg.ABusSmplPer.Field(ABusSmplPerBF.SumCount).Value = (int)mNumAvgs;
                ClearPropertyChangePending(PropertyChanged.NumAvgs);
                mABusRegSettingsDirtyCarrier = true;
            }

            // See if we need to write the ABusSmplPer (ADC sample rate and Sum count) registers
            if (PropertyChangePending(PropertyChanged.SamplePeriod))
            {
                mCommonReg.ABusSmplPer.Field(ABusSmplPerBF.Period).Value = (int)mSamplePeriod200MhzClks;
                ClearPropertyChangePending(PropertyChanged.SamplePeriod);
                mABusRegSettingsDirtyCarrier = true;
            }

            // See if we need to write the RF A-Bus control register
            if (PropertyChangePending(PropertyChanged.SlugNode) && mRegRfNode != null)
            {
                mBfRfNode.Value = this.NodeAsInt_Slug;
                ClearPropertyChangePending(PropertyChanged.SlugNode);
                mABusRegSettingsDirtySlug = true;
                mIsSettlingNeeded = true;
            }

            // Cache away data about the measurement we'll perform
            mCurrentCaptureInfo.mDurationSecs = this.MeasDuration;
            mCurrentCaptureInfo.mAveragesPerSample = this.Averages;
            mCurrentCaptureInfo.mSamplesCollected = this.Samples;
            mCurrentCaptureInfo.mIsPolling = this.EnablePolling;
            

            // Timeout for the synchronous result wait. Under 10 s, 2 s is added (4 us becomes 2000
            // ms). From 10 s to 30 s, a ninth is added (18000 ms becomes 20000 ms). From 30 s up,
            // 6 s is added.
            int measDuration_millis = (int) (1000 * mCurrentCaptureInfo.mDurationSecs);
            // handle smaller captures... we need overhead (e.g. 2 seconds for processing/etc.)
            if (measDuration_millis < 10 * 1000)
            {
                measDuration_millis += 2 * 1000;
            }
            //  handle longer lasting captures by adding a ninth of the duration
            else if (measDuration_millis < 30 * 1000)
            {
                measDuration_millis += measDuration_millis / 9;
            }
            //  handle larger captures...if we are >= 30 seconds, then add 6 seconds
            else
            {
                measDuration_millis += 6000;
            }

            mCurrentCaptureInfo.mTimeoutMillisecs = measDuration_millis;

            // Latches the selected nodes as the capture nodes. Units and scaling are later taken
            // from these latched nodes, not from whatever is selected by then.
            SetCurrentCaptureNode_Carrier();
            if (mRegRfNode != null)
                SetCurrentCaptureNode_Slug();
        }

        protected virtual void SetCurrentCaptureNode_Slug()
        {
            throw new NotImplementedException();
        }

        protected virtual void SetCurrentCaptureNode_Carrier()
        {
            throw new NotImplementedException();
        }

        protected virtual Int32 GetCurrentCaptureNode_Slug
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        protected virtual Int32 GetCurrentCaptureNode_Carrier
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        protected virtual Int32 NodeAsInt_Carrier
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        protected virtual Int32 NodeAsInt_Slug
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public virtual void  SelectNode(string name)
        {
 	        SelectNode(FindNode(name));
        }

        protected virtual void SelectNode(NodeInfo info)
        {
            throw new NotImplementedException();
        }
        #endregion
        #region master/common set of settings in the driver

        /// <summary>
        /// This method "Update-apply's" to hardware all the new values set by the client into
        ///  properties exposed by the driver.  In this class it apply's all the new settings
        ///  for number of samples, number of averages, and period for each sample.
        /// </summary>
        public override void ApplyRegValuesToHw(Boolean ForceApply)
        {
            // Safety check!
            if (CarrierIsSelectingRfNodes && mNodeInfoArraySlug == null)
            {
                // The module does not have a way to select RF nodes, so we put-out an error!

                // Poison our attempt so that it does not execute.
                string s = "ABus Node 'RfABus' not a valid capture node for this module. ";
                if (mStartCapture)
                {
                    mStartCapture = false; // this command fails !!!
                    throw new Exception(s + "ABus capture not made.");
                }
                else
                {
                    if (this.StartCaptureOnApply)
                    {
                        // This will simply return the last result
                        mModule.ErrorLog.AddWarning(s + "Captured data is meaningless");
                    }
                    return;
                }
            }

            if (mRegRfNode != null)
                mRegRfNode.Apply(ForceApply);

            // Update the hardware, if required
            mABusRegSettingsDirtySlug = false; // we did it applies

            if (mABusRegSettingsDirtyCarrier | ForceApply)
            {
                // Applies the common register array in one call, covering the A-Bus control and
                // sample-period registers written in UpdateRegValues.
                mModule.RegApply(mModule.RegDriver, mCommonReg.RegArrayCommon, 1, 2, ForceApply);
                
                mABusRegSettingsDirtyCarrier = false;
            }

            // handle start-capture-on-Apply
            if (StartCaptureOnApply && !mStartCapture)
            {
                StartCaptureOnApply = false;
                if (AcquireABus(0))
                {
                    mStartCapture = true;
                }
                else
                {   // This will simply return the last result
                    mModule.ErrorLog.AddWarning("Unable to get mutex to make ABus capture on Apply. Measurement not made.");
                }
            }

            // Kick off a capture. The interrupt handler will save the results.
            if (mStartCapture)
            {
                mCachedCaptureException = null;
                mStartCapture = false;
                // Only a node change sets this flag, so the 500 us switch settling wait is paid
                // once per new node, not on every capture.
                if (mIsSettlingNeeded)
                {
                    mIsSettlingNeeded = false;
                    // Switch requires 200 usecs to settle.
                    HiPerfTimer.BusyWait(0.0005);  // 500 uSecs
                }
                // Model requires 200 usec between ABusCntrl reg write and execution of ABBus Start
                HiPerfTimer.BusyWait(0.0002);  // 200 uSecs
                mCommonReg.Command.Field(CommandBF.ABusStart).Write(1);

                if (mCurrentCaptureInfo.mIsPolling)
                {
                    // Polling runs on a pool thread so that the start call returns at once; the
                    // result readers do the blocking.
                    ThreadPool.QueueUserWorkItem(PollForABusComplete);
                }
            }                    
        }

        public void ABusCaptureCompleteNotification()
        {
            try
            {
                // Read buffer data from ABus data memory partition
                NodeInfo info;
                if (CarrierIsSelectingRfNodes)
                {
                    info = mNodeInfoArraySlug[GetCurrentCaptureNode_Slug];
                }
                else
                {
                    info = mNodeInfoArrayCarrier[GetCurrentCaptureNode_Carrier];
                }


                mLastMultiSampleResultUnscaled = 
                    mCommonReg.ABusBuf.Read((int)mCurrentCaptureInfo.mSamplesCollected);

                mLastMultiSampleResult =
                 ProcessData(mLastMultiSampleResultUnscaled,
                           info,
                           out mLastMultiSampleResultMin,
                           out mLastMultiSampleResultMax);

                // Call the delegate if a capture complete notification is expected
                if (mMultipleSamplesCompleteDelegate != null)
                {
                    // The callback receives its own copy, so it cannot alter the stored result
                    // that later reads return.
                    Double[] NewCopyOfData = CreateCopyOfDataArray();
                    mMultipleSamplesCompleteDelegate(NewCopyOfData, mLastMultiSampleResultMin, mLastMultiSampleResultMax, info.Units);
                }

                // If we did a single sample capture, then the data is stored in
                //  the first index location of the array we just read and
                //  processed than is now stored in mLastMultiSampleResult
                if (mCurrentCaptureInfo.mSamplesCollected == 1)
                {
                    mLastSingleSampleResult = this.mLastMultiSampleResult[0];

                    // Call the delegate if a capture single-sample complete notification is expected
                    if (mSingleSampleCompleteDelegate != null)
                    {
                        mSingleSampleCompleteDelegate(mLastSingleSampleResult, info.Units);
                    }
                }
            }
            catch (Exception e)
            {
                mCachedCaptureException = e;
                throw;
            }
            finally
            {
                // The bus is released even if reading or scaling fails. The exception is stored
                // for the next reader before the release, and it still propagates.
                ReleaseABus();
            }
        }

        private double[] ProcessData(Int32[] data, NodeInfo nodeInfo, out double min, out double max)
        {
            // Start values sit outside any expected reading so that the first sample replaces
            // both. With zero samples they come back unchanged as 9e9 and -9e9.
            min = 9e9;
            max = -9e9;
            // The buffer read must match the sample count cached when the registers were updated.
            // A mismatch means the settings changed between setup and readout.
            if (data.Length != mCurrentCaptureInfo.mSamplesCollected)
                throw new ApplicationException("Unexpected array size difference in ProcessData");

            Double[] result = new Double[mCurrentCaptureInfo.mSamplesCollected];
            // Converts summed ADC counts to volts at the converter input: full scale over
            // Int16.MaxValue, divided again by the averages because the hardware sums rather than
            // averages. With 2.0 V full scale and 4 averages, a raw 65534 gives 65534 * 2.0 /
            // (32767 * 4) = 1.0 V.
            Double factor = mAdcInputVoltsAtFullScale / (Int16.MaxValue * mCurrentCaptureInfo.mAveragesPerSample);
            Double offset = nodeInfo.Offset;
            Double invertedScaling = 1.0 / nodeInfo.Scaling;
            for (int i = 0; i < mCurrentCaptureInfo.mSamplesCollected; i++)
            {
                // Offset is subtracted in volts before dividing by Scaling, so Offset is in
                // converter volts, not node units. With Offset 0.5 and Scaling 0.25, 1.0 V becomes
                // (1.0 - 0.5) / 0.25 = 2.0 before any Convert routine runs.
                result[i] = ((data[i] * factor) - offset) * invertedScaling;
                if (nodeInfo.Convert != null)
                {
                    result[i] = nodeInfo.Convert(result[i]);
                }

                // Save min and max
                if (result[i] > max)
                {
                    max = result[i];
                }
                if (result[i] < min)
                {
                    min = result[i];
                }
            }

            return result;
        }

        private void PollForABusComplete(object threadContext)
        {
            try
            {
                Boolean timeOut = false;
                long expireTimer = HiPerfTimer.TimeStamp;

                // Expire time is the capture time plus 1.5 seconds, 10 percent, or 5 seconds, depending on its length
                double timeoutSecs = this.MeasDuration;
                if (timeoutSecs < 10.0)
                {
                    timeoutSecs += 1.5;
                }
                else if (timeoutSecs < 30.0)
                {
                    timeoutSecs *= 1.1;
                }
                else
                {
                    timeoutSecs += 5.0;
                }

                // Spins until the busy bit clears. Sleep(0) only yields to other ready threads, so
                // this worker keeps a core busy for the whole capture.
                while (mCommonReg.Status.Field(StatusBF.ABusBusy).Read() == 1)
                {
                    // We'll release the execution I am running in for a bit each time
                    //  though the hardware here.  That gives other threads in program to run more often.
                    Thread.Sleep(0);

                    // Make sure module has not expired
                    if (HiPerfTimer.ElapsedTime(expireTimer) > timeoutSecs)
                    {
                        string s = "Time expired polling for 'ABus capture done' after {0:0.0} sec.  Expected meas duration {1:0.0} sec.";
                        s = string.Format(s, timeoutSecs, this.MeasDuration);

                        // Cache away the error and release the lock... we'll find it when the result is read
                        mCachedCaptureException = new HardwareTimeoutException(s);
                        ReleaseABus();
                        timeOut = true;
                        break;
                    }
                }

                if (!timeOut)
                {
                    this.ABusCaptureCompleteNotification();
                }
            }
            catch (Exception e)
            {
                mCachedCaptureException = e;
            }
        }

        // This handles the interrupt issued by ABUS for "Capture Complete"
        private void AbusCaptureCompleteInterruptHandler(object sender, EventArgs args)
        {
            // With polling enabled, the worker thread handles completion. Ignoring the interrupt
            // avoids processing the same capture twice.
            if (mCurrentCaptureInfo.mIsPolling)
            {
                return; // ignore interrupt when polling is enabled
            }
            try
            {
                ABusCaptureCompleteNotification();
            }
            catch (System.Exception e)
            {
                mCachedCaptureException = e;
            }
        }
        #endregion settings and device interaction

        /// <summary>
        /// Locate a node in the list of nodes.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        protected NodeInfo FindNode(string name)
        {
            // Name matching ignores case, following the map's comparer.
            if (mNodeInfoMap.ContainsKey(name))
            {
                return mNodeInfoMap[name];
            }
            throw new Exception(string.Format("ABus node '{0}' not found",name));
        }

        /// <summary>
        /// Get all the Node names as a comma-deliniated string, regardless of category.
        /// </summary>
        /// <returns></returns>
        public string GetNodeNames()
        {
            return GetNodeNames(ABusNodeCategory.Any);
        }


        /// <summary>
        /// Given an ABus node category, return the list of valid node names.
        /// </summary>
        /// <param name="category">The node category</param>
        /// <returns>Comma-deliniated string of node names</returns>
        public string GetNodeNames(ABusNodeCategory category)
        {
            StringBuilder sb = new StringBuilder();

            switch (category)
            {
                case ABusNodeCategory.Any:
                {
                    if (mNodeInfoMap != null)
                    {
                        foreach (string name in mNodeInfoMap.Keys)
                        {
                            sb.Append(name).Append(',');
                        }
                    }
                    break;
                }
                case ABusNodeCategory.CarrierGroupAndCarrierMeasurementNodes:
                {
                    if (mNodeInfoArrayCarrier != null)
                    {
                        foreach (NodeInfo info in mNodeInfoArrayCarrier)
                        {
                            sb.Append(info.Name).Append(',');
                        }
                    }
                    break;
                }
                case ABusNodeCategory.RfGroupAndRfMeasurementNodes:
                {
                    if (mNodeInfoArraySlug != null)
                    {
                        foreach (NodeInfo info in mNodeInfoArraySlug)
                        {
                            sb.Append(info.Name).Append(',');
                        }
                    }
                    break;
                }
                default:
                {
                    throw new Exception(string.Format("ABus category '{0}' not found", category.ToString()));
                }
            }
            if (sb.Length > 0)
            {
                // Removes the trailing comma. An empty category returns an empty string.
                sb.Length -= 1;   // Trim the trailing comma
            }
            return sb.ToString();
        }

        /// <summary>
        /// Given an ABus node name, return the units associated with that node.
        /// </summary>
        /// <param name="Name">The node's name</param>
        /// <returns>The node's units as defined in the definition of that node.</returns>
        public string GetNodeUnits(string Name)
        {
            NodeInfo info = FindNode(Name);
            return info.Units;
        }

        /// <summary>
        /// Set or determine whether capture completion is detected by polling instead of by interrupt.
        /// </summary>
        public bool EnablePolling { get; set; }


        #region IABusAccess (IDataMeasurable) calls
        /// <summary>
        /// This method takes a node name and it uses definitions within this class to
        ///  capture sample data from ABus.  It is synchronous on the return of the data.
        /// </summary>
        /// <param name="nodeName">The node to capture</param>
        /// <param name="samplePeriod">ADC sample period (# 200 MHz clks)</param>
        /// <param name="averages">Averages per sample</param>
        /// <param name="ignore">Samples of a first capture whose results are ignored</param>
        /// <param name="points">Samples to capture</param>
        /// <returns>the captured data</returns>
        public double[] Measure(string nodeName, Int32 samplePeriod, Int32 averages, Int32 ignore, Int32 points)
        {
            // The lock keeps two Measure calls from interleaving node selection and capture
            // settings. The bus semaphore alone only serializes the hardware capture.
            lock (this)
            {
                // Before calling CreateCopyOfData(), make sure our capture of interest has completed
                //  so that we don't dead lock, etc.. by one thread calling processedCopyOfData while some
                //  other thread completes the asynchronous capture.

                this.SelectNode(nodeName);
                Double min, max;
                string units;
                // A first capture with ignore samples is run and discarded, so the node can settle
                // before the returned capture.
                if (ignore > 0)
                {
                    ReadABusNode(
                        (UInt16)samplePeriod, 
                        (UInt16)averages,
                        (UInt16)ignore,       
                        out min,
                        out max,
                        out units);
                    // and ignore the results from this capture
                }

                return this.ReadABusNode(
                    (UInt16)samplePeriod,         // ADC sample period (#  200 MHz clks)
                    (UInt16)averages,             // averages
                    (UInt16)points,               // samples
                    out min,
                    out max,
                    out units
                    );
            }
        }
        #endregion

        #region Property Changed Notification API

        [Flags]
        protected enum ExamplePropertyChanged : uint
        {
            All = 0xFFFFFFFF,
            NumAvgs = 0x01,
            SamplePeriod = 0x02,
            NumSamples = 0x04,
            CarrierNode = 0x08,
            SlugNode = 0x10,
            StartCaptureOnApply =0x20,
        }  /* end of 'ExamplePropertyChanged' */

        protected enum PropertyChanged : uint
        {
            None = 0,
            NumAvgs = 0x01,
            SamplePeriod = 0x02,
            NumSamples = 0x04,
            CarrierNode = 0x08,
            SlugNode = 0x10,
            StartCaptureOnApply = 0x20,

            /// <summary>
            /// All covers bits 0x01 through 0x10 only. StartCaptureOnApply (0x20) is not included,
            /// so forcing all changes never marks a capture start.
            /// </summary>
            All = 0x1F,
        }  /* end of 'PropertyChanged' */


        // Apply specific methods
        protected bool SetIfPropertyChanged<T>(ref T memberVar, T newValue, PropertyChanged bit)
        {
            return SetIfPropertyChanged(ref memberVar, newValue, (CorePropertyChanged)bit);
        }
        protected void SetPropertyChangePending(PropertyChanged bit)
        {
            base.SetPropertyChangePending((CorePropertyChanged)bit);
        }

        protected void ClearPropertyChangePending(PropertyChanged bit)
        {
            base.ClearPropertyChangePending((CorePropertyChanged)bit);
        }
        protected virtual Boolean PropertyChangePending(PropertyChanged bit)
        {
            return base.PropertyChangePending((CorePropertyChanged)bit);
        }
        #endregion Property get and set 
    }

    /// <summary>
    /// This class is for use by modules with a selection of selectable RF nodes and with a 
    ///  selection of selectable carrier nodes.  The carrier node value that routes the RF
    ///  nodes to the converter is passed in to the constructor.
    /// </summary>
    /// <typeparam name="Tc">Type indicating carrier measurement nodes</typeparam>
    public class ABusCarrierT<Tc> : ABusBase where Tc : struct
    {

        protected Tc m_NodeCarrier;
        private Tc m_CurrentCaptureNode_Carrier;

        private Tc m_RfNodesSelect;

        #region Constructor

        // We nolonger create the Rf_A_Bus_Select object here.  It is created in
        //  the module specific class that usses us and passed in here to drive the hardware.
        protected ABusCarrierT(ICoreModule modulebase, IBitField RfAbusSelectBF, IRegister RfAbusSelectReg ,Tc RfNodesSelect, double ADCInputVoltsAtFullScale)
            : base(modulebase, RfAbusSelectBF, RfAbusSelectReg, ADCInputVoltsAtFullScale)
        {
            m_RfNodesSelect = RfNodesSelect;
        }
        #endregion


        /// <summary>
        /// Derived classes much call this method before changing the capture node in the case
        ///  of RF nodes being requested... or else the result will be confusing and bad !!!  i.e.
        ///  a consequence of having two variable settings for the nodes on ABus is having to select
        ///  between the two of them.
        /// </summary>
        protected void SetCarrierToSelectRfNodes()
        {
            NodeCarrier = m_RfNodesSelect;
        }

        protected override bool CarrierIsSelectingRfNodes
        {
            // True when the latched capture node equals the value passed to the constructor for
            // routing RF nodes through the carrier.
            get { return m_CurrentCaptureNode_Carrier.Equals(m_RfNodesSelect); }
        }

        #region ABusBase abstract members
        protected override  void SetCurrentCaptureNode_Carrier()
        {
            m_CurrentCaptureNode_Carrier = m_NodeCarrier;
        }
        protected override Int32 GetCurrentCaptureNode_Carrier
        {
            get
            {
                // the switch and ically the RF module uses enums (e.g. SwitchNodeID) for carrier options.  To
                //  support that we convert the T-value into an int.
                return Convert.ToInt32(m_CurrentCaptureNode_Carrier);
            }
        }

        public string NodeUnits_Carrier(Tc node)
        {
            return mNodeInfoArrayCarrier[Convert.ToInt32(node)].Units;
        }

        public Tc NodeCarrier
        {
            get
            {
                // Returns the node latched by the last UpdateRegValues, not the value just
                // assigned. A new selection only shows here after the next update.
                return m_CurrentCaptureNode_Carrier;
            }
            set
            {
                SetIfPropertyChanged(ref m_NodeCarrier, value, PropertyChanged.CarrierNode);
            }
        }

        protected override Int32 NodeAsInt_Carrier
        {
            get
            {
                // the switch and ically the RF module uses enums (e.g. SwitchNodeID) for carrier options.  To
                //  support that we convert the T-value into an int.
                return Convert.ToInt32(m_NodeCarrier);
            }
        }

        protected override void SelectNode(NodeInfo info)
        {
            // Only nodes from the Tc enum are handled here. Any other enum falls through to the
            // base method, which throws.
            if (info.EnumType.Equals(typeof(Tc)))
            {
                NodeCarrier = (Tc)Enum.ToObject(info.EnumType, info.EnumValue);
            }
            else
            {
                base.SelectNode(info);
            }
        }

        #endregion ABusBase abstract members

        #region Public IABusAccess callable methods (only by agent)
        /// <summary>
        /// This rather obvious function would read a carrier or RF node value from FPGa
        /// resources over ABus
        /// </summary>
        /// <param name="NodeCarrier">CarrierNodes which to measure</param>
        /// <param name="Averages">Number of averages per sample</param>
        /// <returns></returns>
        public Double ReadABusNode(Tc NodeCarrier, UInt16 Averages, out string Units)
        {
            lock (this)
            {
                this.NodeCarrier = NodeCarrier;
                return ReadABusNode(Averages, out Units);
            }
        }

        public double[] ReadABusNode(Tc NodeCarrier, UInt16 ADCSamplePeriod, UInt16 Averages, UInt16 Samples, out double min, out double max, out string units)
        {
            lock (this)
            {
                this.NodeCarrier = NodeCarrier;
                return ReadABusNode(ADCSamplePeriod, Averages, Samples, out min, out max, out units);
            }
        }

        /// <summary>
        /// Simplified version of the above method.  Uses one sample and
        /// a 100 uS sample period.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="averages"></param>
        /// <returns></returns>
        public double ReadABusNode(Tc node, UInt16 averages)
        {
            lock (this)
            {
                double min, max;
                string units;

                // 20000 clocks at 5 ns each give 100 us per sample.
                UInt16 defaultSamplePeriod = 20000; // 100uS * 200MHz
                NodeCarrier = node;
                // A single sample is requested, so element 0 is the whole result.
                return ReadABusNode(defaultSamplePeriod, averages, 1, out min, out max, out units)[0];
            }
        }
        #endregion
    }  /* end of class 'ABusCarrierT<Tc>' */
}
