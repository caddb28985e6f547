using System;
using System.Collections.Generic;
using System.IO;
using Agilent.ModularInstruments.Core.DspLib;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Events;
using Agilent.ModularInstruments.Receiver;

namespace Agilent.ModularInstruments.Core.Instrument
{
    /// <summary>
    ///     Implements IFixtureLoss with a table containing one or more tables of power values
    ///     as function of frequency.
    /// </summary>
    public class FixtureLossTable : IFixtureLoss
    {
        public delegate void ChangedEventHandler(object module, CoreHardwareEventArgs args);
        
        /// <inheritdoc/>
        public event FixtureLossTable.ChangedEventHandler ChangedEvent;
        
        private void OnChangedEvent(object module, CoreHardwareEventArgs args)
        {
            if (ChangedEvent != null)
            {
                ChangedEvent(module, args);
            }
        }

        /// <summary>
        /// Offset holds dB; Frequency is the key, and the table stays in ascending order when built
        /// through SetTable.
        /// </summary>
        private class FrequencyOffsetPair
        {
            internal FrequencyOffsetPair(double f, double p)
            {
                this.Frequency = f;
                this.Offset = p;
            }

            internal FrequencyOffsetPair(FixtureLossTable.FrequencyOffsetPair pair)
            {
                this.Frequency = pair.Frequency;
                this.Offset = pair.Offset;
            }

            internal double Frequency { get; private set; }
            internal double Offset { get; private set; }
        }

        /// <summary>
        /// Tables by name; SetTable stores a copy, while Load stores the active list itself.
        /// </summary>
        private readonly Dictionary<string, IList<FrequencyOffsetPair>> mTableCache =
            new Dictionary<string, IList<FrequencyOffsetPair>>();

        private IList<FrequencyOffsetPair> mActivePowerTable = new List<FrequencyOffsetPair>(100);

        // The string used to identify the current power table
        private string mIdentification = string.Empty;

        private bool mEnabled;

        private double mLastListStartFrequency;
        private double mLastListFrequencyStep;
        private int mLastListNumPoints;
        private bool mValidLastList;
        /// <summary>
        /// Cache for GetOffsetList; any change to the table must clear mValidLastList or the old
        /// list is handed back.
        /// </summary>
        private Complex[] mLastFlatnessList;

        #region IFixtureLoss Members

        public bool Enabled
        {
            get { return this.mEnabled; }
            set
            {
                // The event fires only on a real change, so setting the same value twice sends
                // nothing.
                bool notify = (value != this.mEnabled);
                this.mEnabled = value;
                if (notify)
                {
                    this.OnChangedEvent(this, new CoreHardwareEventArgs(null, "Power Change"));
                }
            }
        }

        public string TableName
        {
            get { return this.mIdentification; }
            set
            {
                IList<FixtureLossTable.FrequencyOffsetPair> ffsets;
                // Only cached names can be made active; switching tables drops the last list.
                if (this.mTableCache.TryGetValue(value, out ffsets))
                {
                    this.mActivePowerTable = ffsets;
                    this.mValidLastList = false;
                    this.mIdentification = value;

                    if (this.Enabled)
                    {
                        this.OnChangedEvent(this, new CoreHardwareEventArgs(null, "Power Change"));
                    }
                }
                else
                {
                    throw new InvalidParameterException(
                        string.Format("The fixture loss table {0} is not loaded, unable to set as the active table",
                                      value));
                }
            }
        }

        /// <summary>
        ///     Gets a single offset value at the given frequency.
        /// </summary>
        /// <param name="Frequency">
        ///     The frequency to retrieve the offset for.
        ///     A linear frequency scale is assumed.
        /// </param>
        /// <param name="Offset">
        ///     The offset value (dB) at the given frequency.  
        ///     Linear interpolation is use if necessary.
        /// </param>
        /// <returns>
        ///     True if the operation succeeded.  False otherwise.
        /// </returns>
        public bool GetOffset(double Frequency, out double Offset)
        {
            // Disabled or empty gives 0 dB and false; callers must check the result.
            if (!this.Enabled || (this.mActivePowerTable.Count == 0))
            {
                Offset = 0.0;
                return false;
            }
            int minI = 0;
            int maxI = (this.mActivePowerTable.Count) - 1;
            // Outside the table range the end value is held, with no extrapolation.
            if (Frequency <= this.mActivePowerTable[minI].Frequency)
            {
                Offset = this.mActivePowerTable[minI].Offset;
                return true;
            }
            else
                if (Frequency >= this.mActivePowerTable[maxI].Frequency)
                {
                    Offset = this.mActivePowerTable[maxI].Offset;
                    return true;
                }
            // binary search, probably not the best choice but good enough until proven otherwise
            while (minI <= maxI)
            {
                int mindex = (minI + maxI) / 2;
                // Frequencies within 1 Hz count as an exact hit.
                if (Math.Abs(Frequency - this.mActivePowerTable[mindex].Frequency) < 1.0)
                {
                    Offset = this.mActivePowerTable[mindex].Offset;
                    return true;
                }
                else
                    if (Frequency < this.mActivePowerTable[mindex].Frequency)
                    {
                        maxI = mindex - 1;
                    }
                    else
                    {
                        minI = mindex + 1;
                    }
            }
            // The endpoints are handled above, so sindex stays between 0 and Count-2 and sindex+1
            // is a valid index.
            int sindex = ((Frequency < this.mActivePowerTable[minI].Frequency) ? (minI - 1) : minI);
            double df = this.mActivePowerTable[sindex + 1].Frequency - this.mActivePowerTable[sindex].Frequency;
            if (Math.Abs(df) < 1.0)
            {
                Offset = this.mActivePowerTable[sindex].Offset; // freq points real close
            }
            else
            {
                // Linear in dB. For points (1e9, -1) and (2e9, -3), 1.5e9 gives -2 dB.
                double dP = (this.mActivePowerTable[sindex + 1].Offset - this.mActivePowerTable[sindex].Offset) / df;
                Offset = this.mActivePowerTable[sindex].Offset + ((Frequency - this.mActivePowerTable[sindex].Frequency) * dP);
            }
            return true;
        }

        /// <summary>
        ///     Loads the power table information from a file.
        /// </summary>
        /// <param name="filePath">The file path and name of the power table information.</param>
        /// <returns>Identification of the table stored in the file.</returns>
        /// <exception cref="FixtureLossTableException">Refer to the exception description</exception>
        public string Load(string filePath)
        {
            // save off the current table
            string original = this.mIdentification;
            // Backup for rollback: on any read error the old name and table are restored and
            // nothing is cached.
            IList<FrequencyOffsetPair> savedActivePowerTable =
                new List<FrequencyOffsetPair>(this.mActivePowerTable);
            this.mActivePowerTable = new List<FrequencyOffsetPair>(100);
            this.mValidLastList = false;
            try
            {
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    long fileLength = fileStream.Length;
                    using (var binaryReader = new BinaryReader(fileStream))
                    {
                        // The file layout is a length-prefixed string from BinaryWriter, then
                        // pairs of frequency and offset doubles, matching Save. A file ending
                        // inside a pair throws and rolls back.
                        this.mIdentification = binaryReader.ReadString();
                        while (fileStream.Position < fileLength)
                        {
                            double f = binaryReader.ReadDouble();
                            double p = binaryReader.ReadDouble();
                            this.mActivePowerTable.Add(
                                new FixtureLossTable.FrequencyOffsetPair(f, p));
                        }
                    }
                }
                // The loaded pairs are cached in file order without sorting or removing
                // duplicates, unlike SetTable.
                this.CacheTable(this.mIdentification, this.mActivePowerTable);
            }
            catch (Exception ex)
            {
                this.mIdentification = original;
                this.mActivePowerTable = new List<FrequencyOffsetPair>(savedActivePowerTable);
                throw new FixtureLossTableException("Unable to load fixture loss table", ex);
            }
            if (this.Enabled)
            {
                this.OnChangedEvent(this, new CoreHardwareEventArgs(null, "Power Change"));
            }
            return this.mIdentification;
        }

        /// <summary>
        ///     Saves the loaded power table information to a file.
        /// </summary>
        /// <param name="filePath">The file path and name of the power table information.</param>
        /// <exception cref="FixtureLossTableException">Refer to the exception description</exception>
        public void Save(string filePath)
        {
            if (this.mActivePowerTable.Count == 0)
            {
                throw new FixtureLossTableException("Unable to save fixture loss table, the table is empty.");
            }
            try
            {
                using (var fileStream = new FileStream(filePath, FileMode.Create))
                {
                    using (var binaryWriter = new BinaryWriter(fileStream))
                    {
                        binaryWriter.Write(this.mIdentification);
                        foreach (FixtureLossTable.FrequencyOffsetPair foPair in this.mActivePowerTable)
                        {
                            binaryWriter.Write(foPair.Frequency);
                            binaryWriter.Write(foPair.Offset);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new FixtureLossTableException("Unable to save fixture loss table", ex);
            }
        }

        public void SetTable(string tableName, double[] frequency, double[] offset)
        {
            if (frequency.Length != offset.Length)
            {
                throw new InvalidParameterException(
                    "The frequency and offset vector lengths are not matched.  Unable to set the Fixture Loss table");
            }
            if (string.IsNullOrEmpty(tableName))
            {
                throw new InvalidParameterException(
                    "The table identification argument cannot be null or empty.");
            }

            // SortedList orders by frequency and rejects duplicate keys; the catch keeps the first
            // offset for each duplicated frequency.
            var orderedTable = new SortedList<double, double>(frequency.Length);
            //remove duplicated frequency values
            for (var i = 0; i < frequency.Length; i++)
            {
                try
                {
                    orderedTable.Add(frequency[i], offset[i]);
                }
                catch (ArgumentException)
                {
                }
            }

            this.mActivePowerTable = new List<FrequencyOffsetPair>(orderedTable.Count);
            this.mValidLastList = false;
            foreach (KeyValuePair<double, double>  kvp in orderedTable)
            {
                this.mActivePowerTable.Add(
                    new FixtureLossTable.FrequencyOffsetPair(kvp.Key, kvp.Value));
            }
            this.mIdentification = tableName;
            if (this.Enabled)
            {
                this.OnChangedEvent(this, new CoreHardwareEventArgs(null, "Power Change"));
            }
            // Deep copy so that the cached table does not share pairs with the active one.
            var cacheList = new List<FrequencyOffsetPair>(this.mActivePowerTable.Count);
            foreach (var item in this.mActivePowerTable)
            {
                cacheList.Add(new FrequencyOffsetPair(item));
            }
            this.CacheTable(this.mIdentification, cacheList);
        }

        /// <summary>
        ///     Gets the loaded fixture loss table.
        /// </summary>
        /// <param name="tableName">
        ///     The identification string for the table.
        /// </param>
        /// <param name="frequency">
        ///     The frequency values of the table.  
        ///     Parameter will be changed to accommodate the size of the table.
        /// </param>
        /// <param name="offset">The offset values of the table.
        ///     Parameter will be changed to accommodate the size of the table.
        /// </param>
        /// <exception cref="FixtureLossTableException">Refer to the exception description</exception>
        public void GetTable(out string tableName, out double[] frequency, out double[] offset)
        {
            if (this.mActivePowerTable.Count == 0)
            {
                throw new FixtureLossTableException("The current fixture loss table is empty");
            }
            frequency = new double[this.mActivePowerTable.Count];
            offset = new double[this.mActivePowerTable.Count];
            int i = 0;
            foreach (FixtureLossTable.FrequencyOffsetPair foPair in this.mActivePowerTable)
            {
                frequency[i] = foPair.Frequency;
                offset[i] = foPair.Offset;
                ++i;
            }
            tableName = this.mIdentification;
        }

        /// <summary>
        ///     Gets a single power table value at the given index.
        /// </summary>
        /// <param name="index">The desired index into the table.</param>
        /// <param name="offset">(Output) The offset value stored at the desired index.</param>
        /// <returns>Boolean value indicate whether perform correctly or not.</returns>
        public bool GetTableValue(int index, out double offset)
        {
            if (this.mActivePowerTable.Count == 0)
            {
                offset = 0.0;
                return false;
            }
            // No range check: a bad index throws ArgumentOutOfRangeException.
            offset = this.mActivePowerTable[index].Offset;
            return true;
        }

        public void Clear()
        {
            // Disables first, so listeners are told once, before the table is emptied; cached
            // tables survive until ClearAll.
            this.Enabled = false;
            this.mActivePowerTable = new List<FrequencyOffsetPair>(100);
            this.mValidLastList = false;
            this.mLastFlatnessList = null;
            this.mIdentification = string.Empty;
            this.mActivePowerTable.Clear();
        }

        public void ClearAll()
        {
            this.Clear();
            this.mTableCache.Clear();
        }

        /// <summary>
        ///     Return a list of offset values corresponding to a linear frequency scale.
        /// </summary>
        /// <param name="startFrequency">The starting frequency for the linear scale.</param>
        /// <param name="frequencyStep">The frequency step size.</param>
        /// <param name="nPoints">The number of frequency points.</param>
        /// <param name="flatnessArray">
        ///     A array of offset values corresponding to the input frequency parameters.  
        ///     The array size parameter does not need to be setup for input.
        /// </param>
        /// <remarks>
        ///     The output of this function is suitable for a VSA interface as a "% flatness" correction.
        /// </remarks>
        /// <returns>
        ///     True if the operation succeeded.  False otherwise.
        /// </returns>
        /// <exception cref="FixtureLossTableException">Refer to the exception description</exception>
        public bool GetOffsetList(double startFrequency, double frequencyStep, int nPoints, ref object flatnessArray)
        {
            // The array is tested before anything else, so even a disabled table throws for a
            // wrong type.
            if (!(flatnessArray is Complex[]))
            {
                throw new FixtureLossTableException(
                    @"The 'flatnessArray' parameter must by of type Complex[] and reference a valid array.");
            }

            var flatness = (Complex[]) flatnessArray;
            // The whole span from start to stop must lie inside the table, or false is returned
            // and flatnessArray is left as it was.
            double stopFrequency = startFrequency + ((nPoints - 1) * frequencyStep);
            if (!this.Enabled || (this.mActivePowerTable.Count == 0))
            {
                return false;
            }

            int lowerIndex = 0;
            int upperIndex = this.mActivePowerTable.Count - 1;
            if ((startFrequency < this.mActivePowerTable[lowerIndex].Frequency) ||
                (stopFrequency < this.mActivePowerTable[lowerIndex].Frequency))
            {
                return false;
            }
            if ((startFrequency > this.mActivePowerTable[upperIndex].Frequency) ||
                (stopFrequency > this.mActivePowerTable[upperIndex].Frequency))
            {
                return false;
            }
            // Repeated requests within 1 Hz of the last start and step, with the same count, get
            // a copy of the stored array rather than the caller's.
            if (this.mValidLastList
                && (this.mLastFlatnessList != null)
                && (Math.Abs(this.mLastListStartFrequency - startFrequency) < 1.0)
                && (Math.Abs(this.mLastListFrequencyStep - frequencyStep) < 1.0)
                && (this.mLastListNumPoints == nPoints))
            {
                flatnessArray = this.mLastFlatnessList.Clone();
                return true;
            }
            // Sizes the output to nPoints when lengths differ, and the new array goes back through
            // the ref argument.
            if (flatness.Length != nPoints)
            {
                flatness = new Complex[nPoints];
                flatnessArray = flatness;
            }
            // binary search for the first frequency
            while (lowerIndex <= upperIndex)
            {
                int mindex = (lowerIndex + upperIndex) / 2;
                if (Math.Abs(startFrequency - this.mActivePowerTable[mindex].Frequency) < 1.0)
                {
                    lowerIndex = mindex;
                    break;
                }
                else
                    if (startFrequency < this.mActivePowerTable[mindex].Frequency)
                    {
                        upperIndex = mindex - 1;
                    }
                    else
                    {
                        lowerIndex = mindex + 1;
                    }
            }
            double P1 = 1.0;
            double P2 = 1.0;
            int lastv2Index = -10;
            int lastv1Index = -10;
            for (int i = 0; i < nPoints; ++i)
            {
                flatness[i].im = 0.0;
                double frequency = startFrequency + (i * frequencyStep);
                if (this.mActivePowerTable[lowerIndex].Frequency > frequency)
                {
                    --lowerIndex;
                }
                // A hit above skips the advance at the end of the loop, so a step wider than the
                // table spacing moves on to the segment of this frequency here.
                while ((lowerIndex + 2 < this.mActivePowerTable.Count) &&
                       (this.mActivePowerTable[lowerIndex + 1].Frequency < frequency))
                {
                    ++lowerIndex;
                }
                // At the last table point there is no point above, so both ends are that point.
                upperIndex = Math.Min(lowerIndex + 1, this.mActivePowerTable.Count - 1);
                double df = this.mActivePowerTable[upperIndex].Frequency - this.mActivePowerTable[lowerIndex].Frequency;
                double df2 = frequency - this.mActivePowerTable[lowerIndex].Frequency;
                if ((Math.Abs(df) < 1.0) || (Math.Abs(df2) < 1.0))
                {
                    if (lowerIndex != lastv1Index)
                    {
                        // dB converts to linear voltage with 10^(dB/20); for example -6 dB gives
                        // about 0.501.
                        P1 = Math.Pow(10.0, this.mActivePowerTable[lowerIndex].Offset / 20.0);
                        lastv1Index = lowerIndex;
                    }
                    flatness[i].re = P1;
                    continue;
                }
                if (lowerIndex != lastv1Index)
                {
                    P1 = Math.Pow(10.0, this.mActivePowerTable[lowerIndex].Offset / 20.0);
                    lastv1Index = lowerIndex;
                }
                if (upperIndex != lastv2Index)
                {
                    P2 = Math.Pow(10.0, this.mActivePowerTable[upperIndex].Offset / 20.0);
                    lastv2Index = upperIndex;
                }
                // Interpolates in the linear domain, not in dB as GetOffset does.
                flatness[i].re = (((P2 - P1) * df2) / df) + P1;
                if (i < (nPoints - 1))
                {
                    frequency += frequencyStep;
                    // iterate on next frequency, no need for binary search ...
                    while (this.mActivePowerTable[upperIndex].Frequency < frequency)
                    {
                        ++upperIndex;
                        if (upperIndex >= this.mActivePowerTable.Count)
                        {
                            return false;
                        }
                    }
                    lowerIndex = upperIndex - 1;
                }
            }
            // normalize it so that the center is 0 dB...
            double normalizer = flatness[nPoints / 2].re;
            for (int i = 0; i < nPoints; ++i)
            {
                flatness[i].re /= normalizer;
            }
            this.mLastListStartFrequency = startFrequency;
            this.mLastListFrequencyStep = frequencyStep;
            this.mLastListNumPoints = nPoints;
            // Keeps a clone, so later changes by the caller do not corrupt the cache.
            this.mLastFlatnessList = (Complex[]) (flatness.Clone());
            this.mValidLastList = true;

            return true;
        }

        private void CacheTable(string key, IList<FrequencyOffsetPair> table)
        {
            // A name loaded again replaces its earlier table.
            if (this.mTableCache.ContainsKey(key))
            {
                this.mTableCache.Remove(key);
            }
            this.mTableCache.Add(key, table);
        }

        #endregion
    }
}
