using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Agilent.ModularInstruments.Core.Utility;
using Microsoft.Win32;

namespace Agilent.ModularInstruments.Core.Module
{
	public abstract partial class CommonModule
	{
		public Agilent.ModularInstruments.Core.SelfTest.ISelfTestManager SelfTestManager { get; set; }

		/// <summary>
		/// This returns null when the file is missing or cannot be read, because all exceptions are
		/// swallowed. Each read of this property reads the file again and builds a new stream.
		/// </summary>
		protected virtual System.IO.Stream AbusTestConfiguration
		{
			get
			{
				System.IO.Stream result = null;
				try
				{
					string filename =
						string.Format("{0}_AbusTestConfiguration_{1}.txt", ModelNumber, "1");
					byte[] data = FileSystemRead(filename);
					if (data != null)
					{
						result = new MemoryStream(data);
					}
				}
				catch
				{
				}
				return result;
			}
		}

		protected virtual string SelfTestLogPrefix
		{
			get { return ModelNumber + "_" + SerialNumber; }
		}

		protected virtual string SelfTestLogSubDirectory
		{
			get { return ModelNumber; }
		}

		/// <summary>
		/// The outputs are always set, even when a step throws, because the finally block
		/// finalizes, collects the code and message, and saves the log. An exception is turned into
		/// an error-log entry, so while the handler from SelfTestInitialize is attached it also
		/// becomes a self-test record.
		/// </summary>
		public override void SelfTest(out int code, out string message)
		{
			try
			{
				SelfTestInitialize();
				// Perform the self tests
				SelfTest();
			}
			catch (Exception e)
			{
				ErrorLog.AddError("Self Test Exception: " + e.Message);
			}
			finally
			{
				SelfTestFinalize();
				code = SelfTestManager.GetCode();
				message = SelfTestManager.GetMessage();
				SelfTestManager.SaveLog(SelfTestLogSubDirectory, SelfTestLogPrefix);
			}
		}

		public override string SelfTestLog
		{
			get { return SelfTestManager.GetLog(); }
		}

		protected virtual void SelfTest()
		{
			SelfTestAgilentIo();
			SelfTestCalibrationData();
			SelfTestCalibrationVerificationDate();
			SelfTestFPGAVersion();
		}

		protected virtual void SelfTestInitialize()
		{
			try
			{
				Reset();
			}
			catch (Exception)
			{
				// Ignore errors here because we want to try to perform what we can of self test even 
				// if we don't get the module reset.
			}
			SelfTestManager.Clear();
			// The handler is attached only after Clear, so errors logged during the preceding
			// reset are not recorded. Every error logged from here until SelfTestFinalize becomes
			// a failing self-test record.
			ErrorLog.ErrorLogItemAdded += OnErrorLogItemAdded;
		}

		protected virtual void SelfTestFinalize()
		{
			// Unlike SelfTestInitialize, a failure in this Reset is not caught, so the handler
			// below would stay attached. Calling SelfTest again would then attach it a second time
			// and record each error twice.
			Reset();
			ErrorLog.ErrorLogItemAdded -= OnErrorLogItemAdded;
		}

		protected virtual void SelfTestAgilentIo()
		{
			RegistryKey ioRegKey = Registry.LocalMachine?.OpenSubKey(@"SOFTWARE\Agilent\IO Libraries Suite\CurrentVersion");
			bool pass = true;
			string customMessage;
			var ioVer = "Not Found";
			if (null != ioRegKey)
			{
				// This assumes the key has a "CurrentVersion" value. If the value is missing,
				// ToString throws and the whole self test stops here.
				ioVer = ioRegKey.GetValue("CurrentVersion").ToString();
				// A negative result means the installed version is older than the minimum. For
				// example, "16.3.16000.0" against "16.3.16603.3" fails.
				if (Agilent.ModularInstruments.Core.Utility.Support.CompareVersion(string.Empty, ioVer, "16.3.16603.3") < 0)
				{
					pass = false;
					customMessage = string.Format("Agilent IO version, {0}, is earlier than the minimum required, {1}.", ioVer,
					                              "16.3.16603.3");
				}
				else
				{
					pass = true;
					customMessage = "";
				}

				ioRegKey.Dispose();
				ioRegKey = null;
			}
			else
			{
				pass = false;
				customMessage = string.Format("Unable to verify Agilent IO version against the minimum required version, {0}.",
				                              "16.3.16603.3");
			}

			// When the key is missing, the record reads "Not Found" and is marked as failed.
			AddSelfTestRecord("AgilentIOVersion", ioVer, string.Format(">={0}", "16.3.16603.3"), pass,
			                  -2147205102, customMessage, false);
		}

		protected virtual void SelfTestCalibrationData()
		{
			// No self test specified in product requirements. Not implemeneted by default.
		}

		protected virtual void SelfTestCalibrationVerificationDate()
		{
			// No self test specified in product requirements. Not implemeneted by default.
		}

		/// <summary>
		/// The plug-in board is checked only when it is present, and the carrier board is always
		/// checked. In simulation the required version is compared with itself, so the check always
		/// passes.
		/// </summary>
		protected virtual void SelfTestFPGAVersion()
		{
			string parameter;
			string customMessage;
			// "Firmware" part of self test.
			bool isPassed = true;
			if (PlugInPresent)
			{
				parameter = "PluginFPGAVersion";
				string requiredFpgaVersion2 = GetMinimumFpgaVersion(1);
				string currentFpgaVersion2;
				// because of mocking methods needing to be virtual, it cause errors in unit tests
				// so added a workaround for junk driver to keep 100% code coverage
				if (IsSimulated)
					currentFpgaVersion2 = GetMinimumFpgaVersion(1);
				else
					currentFpgaVersion2 = GetFpgaVersion(1);
				customMessage = string.Format("Plugin FPGA Version, {0}, is earlier than minimum required, {1}.", currentFpgaVersion2,
				                              Support.RemoveFpgaPrefix(requiredFpgaVersion2));
				isPassed = Support.CompareFpgaVersion(currentFpgaVersion2, requiredFpgaVersion2) >= 0;
				if (!isPassed)
				{
					// This flag is only ever set here, never cleared, so a mismatch stays flagged
					// on the error log after the self test ends.
					ErrorLog.FpgaVersionMismatch = true;
				}
				AddSelfTestRecord(parameter, currentFpgaVersion2, string.Format(">={0}", Support.RemoveFpgaPrefix(requiredFpgaVersion2)), isPassed,
								  -2147205102, customMessage, false);
			}
			parameter = "CarrierFPGAVersion";
			string requiredFpgaVersion = GetMinimumFpgaVersion(0);
			string currentFpgaVersion;
			// because of mocking methods needing to be virtual, it cause errors in unit tests
			// so added a workaround for junk driver to keep 100% code coverage
			if (IsSimulated)
				currentFpgaVersion = GetMinimumFpgaVersion(0);
			else
				currentFpgaVersion = GetFpgaVersion(0);
			customMessage = string.Format("Carrier FPGA Version, {0}, is earlier than minimum required, {1}.", currentFpgaVersion,
			                              Support.RemoveFpgaPrefix(requiredFpgaVersion));
			isPassed = Support.CompareFpgaVersion(currentFpgaVersion, requiredFpgaVersion) >= 0; 
			AddSelfTestRecord(parameter, currentFpgaVersion, string.Format(">={0}", Support.RemoveFpgaPrefix(requiredFpgaVersion)), isPassed,
			                  -2147205102, customMessage, false);
			if (!isPassed)
			{
				ErrorLog.FpgaVersionMismatch = true;
			}
		}

		/// <summary>
		/// Executes the AbusNodes portion of self test
		/// </summary>
		protected virtual void SelfTestAbusnodes()
		{
			Reset();
			// The property is read twice, once for the null check and once for the reader, so the
			// file is loaded twice. The stream passed to the reader is the second one.
			if (null != AbusTestConfiguration)
			{
				var reader = new StreamReader(AbusTestConfiguration);
				while (!reader.EndOfStream)
				{
					string configuration = reader.ReadLine();

					if (!string.IsNullOrEmpty(configuration) && !configuration.StartsWith("//") && !configuration.StartsWith("#"))
					{
						string parameter;
						string sourceName;
						double expected;
						double minValue;
						double measuredValue;
						string customMessage = "";
						bool isInformational = false;

						// The format is parameter, source, (unused), expected, min, then
						// optionally a flag or message and a message. Both ',' and ';' separate
						// fields. For example, "V1,src,x,5,4.5" measures V1 and compares it
						// against 5 and 4.5.
						var fields = configuration.Split(new char[] {',', ';'});
						if (fields.Length < 5)
						{
							throw new COMException(string.Format("Abus test point configuration must contain at least 5 fields. {0}", configuration),
							                       -2147205118);
						}

						parameter = fields[0].Trim();
						sourceName = fields[1].Trim();

						try
						{
							expected = double.Parse(fields[3].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture);
							minValue = double.Parse(fields[4].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture);
							if (fields.Length >= 6)
							{
								bool info;
								// When field 5 is not "true" or "false", its text becomes the
								// custom message. A field 6, if present, overrides that message.
								if (bool.TryParse(fields[5], out info))
								{
									isInformational = info;
								}
								else
								{
									customMessage = fields[5].Trim();
								}
							}
						}
						catch (Exception e)
						{
							throw new COMException(
								string.Format("The expected, min, and max values of configuration ({0}) must be numeric. {1}", configuration,
								              e.Message), -2147205118);
						}

						if (fields.Length >= 7)
						{
							customMessage = fields[6].Trim();
						}

						// Index 9 is the tenth and last reading of the 10 requested, so the result
						// array must have at least 10 entries.
						measuredValue = MeasureABus(parameter, 800, 10, 1, 10, expected)[9];

						// The expected value is passed as the upper limit and minValue as the
						// lower limit, with inclusive limits, in the node's units.
						AddSelfTestRecord(parameter, measuredValue, expected, minValue, GetABusNodeUnits(parameter), true, true,
						                  -2147205102, customMessage, isInformational);
					}
				}
			}
		}

		/// <summary>
		/// Records use a parameter name built from the error priority and a measured value of 0.
		/// They are not informational, so they count toward the pass or fail result.
		/// </summary>
		protected virtual void OnErrorLogItemAdded(object sender, ErrorLogItemAddedArgs errorLogItemAddedArgs)
		{
			string parameter = "ErrorLog" + errorLogItemAddedArgs.Item.Priority;
			AddSelfTestRecord(parameter, 0, -2147205102, errorLogItemAddedArgs.Item.Message, false);
		}

		/// <summary>
		/// Adds a new test record.
		/// </summary>
		/// <param name="parameter">The name of the parameter measured.</param>
		/// <param name="measuredValue">The measurement value.</param>
		/// <param name="isInformational">Set to true if test record is informational (pass/fail doesn't count)</param>
		/// <returns>The zero-based index of the inserted record position.</returns>
		public int AddSelfTestRecord(string parameter, double measuredValue, int customCode, string customMessage, bool isInformational)
		{
			// Temperature is read with an ABus measurement each time a record is built, so every
			// record triggers hardware I/O.
			var moduleSelfTestRecord = new Agilent.ModularInstruments.Core.SelfTest.ModuleSelfTestRecord(ModelNumber, SerialNumber, Slot,
			                                                                                              parameter,
			                                                                                              measuredValue, Temperature)
			                           	{
			                           	CustomErrorCode = customCode, CustomErrorMessage = customMessage, IsInformational = isInformational
			                           	};
			return SelfTestManager.Add(moduleSelfTestRecord);
		}

		/// <summary>
		/// Adds a new test record
		/// </summary>
		/// <param name="parameter">The name of the parameter measured.</param>
		/// <param name="measuredValue">The measurement value (in double or string format).</param>
		/// <param name="upperLimit">The upper limit specification.</param>
		/// <param name="lowerLimit">The lower limit specification.</param>
		/// <param name="units">The units specification.</param>
		/// <param name="isInclusiveLimits">Determines if the fail limits are inclusive or exclusive.</param>
		/// <param name="isAddLimitMessage">True if you would like the limits check to generate an Error log item on a fail.</param>
		/// <param name="isInformational">Set to true if test record is informational (pass/fail doesn't count)</param>
		/// <returns>The zero-based index of the inserted record position.</returns>
		public int AddSelfTestRecord(string parameter, double measuredValue, double upperLimit, double lowerLimit, string units,
		                             bool isInclusiveLimits, bool isAddLimitMessage, int customCode, string customMessage,
		                             bool isInformational)
		{
			var moduleSelfTestRecord = new Agilent.ModularInstruments.Core.SelfTest.ModuleSelfTestRecord(ModelNumber, SerialNumber, Slot,
			                                                                                              parameter,
			                                                                                              measuredValue, Temperature)
			                           	{
			                           	UpperLimit = upperLimit,
			                           	LowerLimit = lowerLimit,
			                           	Units = units,
			                           	IsInclusiveLimits = isInclusiveLimits,
			                           	IsAddLimitsErrorMessage = isAddLimitMessage,
			                           	CustomErrorCode = customCode,
			                           	CustomErrorMessage = customMessage,
			                           	IsInformational = isInformational
			                           	};
			return SelfTestManager.Add(moduleSelfTestRecord);
		}

		/// <summary>
		/// Adds a new test record using a string to represent the measured value and the valid range
		/// </summary>
		/// <param name="parameter">The name of the parameter measured.</param>
		/// <param name="measuredValueString">The measurement value.</param>
		/// <param name="validRangeString">The valid range value.</param>
		///<param name="isPass">Boolean which indicates whether the test passed or not.</param>
		/// <param name="isInformational">Set to true if test record is informational (pass/fail doesn't count)</param>
		/// <returns>The zero-based index of the inserted record position.</returns>
		public int AddSelfTestRecord(string parameter, string measuredValueString, string validRangeString, bool isPass, int customCode,
		                             string customMessage, bool isInformational)
		{
			var moduleSelfTestRecord = new Agilent.ModularInstruments.Core.SelfTest.ModuleSelfTestRecord(ModelNumber, SerialNumber, Slot,
			                                                                                              parameter,
			                                                                                              measuredValueString,
			                                                                                              validRangeString, isPass,
			                                                                                              Temperature)
			                           	{
			                           	CustomErrorCode = customCode, CustomErrorMessage = customMessage, IsInformational = isInformational
			                           	};
			return SelfTestManager.Add(moduleSelfTestRecord);
		}
	}
}
