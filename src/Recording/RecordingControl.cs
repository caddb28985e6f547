using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Agilent.ModularInstruments.Core;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Utility.Log;
using Agilent.ModularInstruments.Core.Events;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Common.IO;


namespace Agilent.ModularInstruments.Core.Recording
{

	#region RecordingControl
	/// <summary>
	/// Allows DMA streaming of registers from control to processor PCIe interface
	/// </summary>
	public class RecordingControl : IRecordingControl
	{
		#region RecordingControl Members
		private readonly RecordingMasterDriver mMasterDriver;
		private readonly IRegister mRegCntrlStreamStatus;
		private readonly Reg32 mRegIntGpEventStatus;
		private readonly IBitField mFromProcToCtrl;
		private readonly Dictionary<int, int> mVisaAddressMap;

		/// <summary>
		/// This is volatile because the pool thread polls it while other threads set it.
		/// </summary>
		private volatile bool mAbortWorker;
		private readonly ManualResetEvent mWorkerStarted = new ManualResetEvent(false);
		/// <summary>
		/// It starts signalled so the first Start and WaitForWorker do not wait on a worker that
		/// never ran.
		/// </summary>
		private readonly ManualResetEvent mWorkerFinished = new ManualResetEvent(true);
		private readonly EventWaitHandle[] mWaitEvents;
		private readonly IRecordingBuffer mActiveBuffer;
		protected readonly ILogger mLogger = LogManager.RootLogger;

		/// <summary>
		/// Each member's value is its index in mWaitEvents, so the WaitAny result maps directly to
		/// a case. WaitTimeout equals WaitHandle.WaitTimeout, the value WaitAny returns on timeout.
		/// </summary>
		private enum WaitHandleEvents
		{
			NormalComplete = 0,
			Abort,
			VisaTimeOut,
			VisaUnknown,
			ErrorUnknown,
			WaitTimeout = 0x102
		}

		private readonly IBitField mControlStreamEnable;

		private volatile RecordingStatus mStatus;
		private int mCurrentIteration;

		private const int IMPLEMENTATION_ID_AND_VERSION = 0x00010001;
		#endregion

		#region Constructors
		/// <summary>
		/// Create an instance of a recording control stream object.
		/// </summary>
		/// <param name="driver">The associated Modular Instrument Master Driver</param>
		/// <param name="cntrlStreamStatus">The CntrlStreamStatus register</param>
		/// <param name="intGpEventStatus">The IntGpEventStatus register</param>
		/// <param name="fromProcToCtrl">The FromProcToCtrl register</param>
		/// <param name="visaAddressMap">A dictionary of <see cref="ModuleMdsIndex"/> to resource address integer indices</param>
		public RecordingControl(RecordingMasterDriver driver, IRegister cntrlStreamStatus, IRegister intGpEventStatus,
			IBitField fromProcToCtrl, IBitField controlStreamEnable,
			Dictionary<int, int> visaAddressMap)
		{
			mMasterDriver = driver;
			mRegCntrlStreamStatus = cntrlStreamStatus;
			mRegIntGpEventStatus = intGpEventStatus as Reg32;
			mControlStreamEnable = controlStreamEnable;
			mVisaAddressMap = visaAddressMap;
			mFromProcToCtrl = fromProcToCtrl;
			Record = false;
			mStatus = RecordingStatus.Off;
			mCurrentIteration = 0;

			// One handle is created per enum member, WaitTimeout included.
			int numEvents = Enum.GetValues(typeof(WaitHandleEvents)).Length;
			mWaitEvents = new EventWaitHandle[numEvents];
			for (int index = 0; index < numEvents; ++index)
			{
				// The handles are auto-reset, so each signal is consumed by a single successful
				// wait.
				mWaitEvents[index] = new EventWaitHandle(false, EventResetMode.AutoReset);
			}

			mActiveBuffer = driver.RecordingBuffer;
		}
		#endregion

		#region Properties
		/// <summary>
		/// Turns register recording on and off.
		/// </summary>
		/// <remarks>
		/// <para>When set to true, recording is turned off, cleared of all previously recorded
		/// register access and begins recording new register accesses.  When set to false,
		/// recording is tunrned off but previously recorded register accesses are left untouched.</para>
		/// </remarks>
		public bool Record
		{
			get { return mMasterDriver.Record; }
			set
			{
				// Refreshing first lets a playback that has already ended stop counting as
				// Playing.
				UpdateStatus();
				if (value && mStatus == RecordingStatus.Playing)
				{
					throw new InternalApplicationException("Cannot start register recording while playing");
				}
				mControlStreamEnable.Write(1);
				if (value)
					Clear();
				mMasterDriver.Record = value;

				mStatus = value ? RecordingStatus.Recording : RecordingStatus.Off;
			}
		}

		/// <summary>
		/// Read-only. A value indicating the recording/playback state.
		/// </summary>
		public RecordingStatus Status
		{
			get { UpdateStatus(); return mStatus; }
		}
		#endregion

		#region Methods
		#region IRecordingBufferBase Methods
		/// <summary>
		/// Clears the contents of the recording buffer.
		/// </summary>
		public void Clear()
		{
			mActiveBuffer.Clear();
		}

		/// <summary>
		/// Set the current buffer index to indicate demarcation between 
		/// the main section and loopback section of the recording
		/// </summary>
		public void SetMainSectionIndex()
		{
			mActiveBuffer.SetMainSectionIndex();
		}

		/// <summary>
		/// Set the current buffer index to indicate demarcation between 
		/// the loopback section and the end section of the recording
		/// </summary>
		public void SetLoopbackSectionIndex()
		{
			mActiveBuffer.SetLoopbackSectionIndex();
		}

		/// <summary>
		/// Set the current buffer index to indicate demarcation between 
		/// the  end section of the recording and the rest of the recording
		/// </summary>
		public void SetEndSectionIndex()
		{
			mActiveBuffer.SetEndSectionIndex();
		}
		#endregion

		#region IRecordingBuffer Methods
		/// <summary>
		/// Creates a copy of the current buffer.  
		/// </summary>
		/// <returns>Copy of the buffer</returns>
		public IRecordingBuffer Copy()
		{
			return mActiveBuffer.GetCopy();
		}
		#endregion

		#region IRecordingBufferManagement Methods
		/// <summary>
		/// Save to a file
		/// </summary>
		/// <param name="writeStream"></param>
		public void Save(Stream writeStream)
		{
			// The file layout is the version int, the map count, then (module, address) int pairs,
			// followed by the buffer contents.
			BinaryWriter writer = new BinaryWriter(writeStream);
			writer.Write(IMPLEMENTATION_ID_AND_VERSION);
			writer.Write(mVisaAddressMap.Count);
			foreach (int module in mVisaAddressMap.Keys)
			{
				writer.Write(module);
				writer.Write(mVisaAddressMap[module]);
			}
			mActiveBuffer.Save(writer);
			writer.Flush();
		}

		/// <summary>
		/// Load from a stream
		/// </summary>
		/// <param name="readStream"></param>
		public void Load(Stream readStream)
		{
			BinaryReader reader = new BinaryReader(readStream);
			int implementation_version = reader.ReadInt32();
			// Any other leading value is rejected before anything else is read.
			if (implementation_version != IMPLEMENTATION_ID_AND_VERSION)
			{
				string msg = "Invalid file -- does not match RRC implementation and version.";
				throw new InvalidParameterException(msg);
			}

			Dictionary<int, int> savedAddressMap = new Dictionary<int, int>();
			int numVisaMappings = reader.ReadInt32();
			for (int mapIndex = 0; mapIndex < numVisaMappings; ++mapIndex)
			{
				int savedModule = reader.ReadInt32();
				int savedResourceAddress = reader.ReadInt32();
				// This maps each saved resource address to the current one through its module. For
				// a repeated saved address the first pair wins. An unknown module throws before
				// the buffer is read.
				if (!savedAddressMap.ContainsKey(savedResourceAddress))
				{
					if (!mVisaAddressMap.ContainsKey(savedModule))
					{
						string msg = "Current module configuration does not contain the same modules as when the recording was saved.";
						throw new InvalidParameterException(msg);
					}
					int resourceAddress = mVisaAddressMap[savedModule];
					savedAddressMap[savedResourceAddress] = resourceAddress;
				}
			}

			mActiveBuffer.Load(reader, savedAddressMap);
		}
		#endregion

		#region Execute Methods
		/// <summary>
		/// Start a control stream. (Non blocking)
		/// </summary>
		/// <param name="timeout">Timeout in milliseconds</param>
		public void Start(int timeout)
		{
			Start(1, timeout, false);
		}

		/// <summary>
		/// Start a control stream. (Non blocking)
		/// </summary>
		/// <param name="timeout">Timeout in milliseconds</param>
		/// <param name="useCopy">True automatically saves a copy</param>
		public void Start(int timeout, bool useCopy)
		{
			Start(1, timeout, useCopy);
		}

		/// <summary>
		/// Start a control stream. (Non blocking)
		/// </summary>
		/// <param name="iterations">Number of iterations</param>
		/// <param name="timeout">Timeout in milliseconds</param>
		public void Start(int iterations, int timeout)
		{
			Start(iterations, timeout, true);
		}

		/// <summary>
		/// Start a control stream. (Non blocking)
		/// </summary>
		/// <param name="iterations">Number of iterations</param>
		/// <param name="timeout">Timeout in milliseconds</param>
		/// <param name="useCopy">True automatically saves a copy</param>
		public void Start(int iterations, int timeout, bool useCopy)
		{
			IRecordingBuffer csb;
			// A copy lets playback run from a snapshot. Otherwise the active buffer itself is
			// closed and played, which requires it to be a RecordingBuffer.
			if (useCopy)
			{
				csb = Copy();
			}
			else
			{
				csb = mActiveBuffer;
				((RecordingBuffer)csb).CloseRecording();
			}

			Start(csb, iterations, timeout);
		}

		/// <summary>
		/// Start a control stream. (Non blocking)
		/// </summary>
		/// <param name="csb">Control stream buffer</param>
		/// <param name="iterations">Number of iterations</param>
		/// <param name="msTimeout">DMA Timeout in milliseconds</param>
		public void Start(IRecordingBuffer csb, int iterations, int msTimeout)
		{
			UpdateStatus();

			if (mStatus == RecordingStatus.Recording)
			{
				throw new InternalApplicationException("Cannot Start() recordingControl stream while recording.");
			}
			// The previous worker gets up to 100 ms to finish before a new start is refused.
			if (mStatus == RecordingStatus.Playing || !mWorkerFinished.WaitOne(100))
			{
				throw new InternalApplicationException("Cannot Start() recordingControl stream -- previous instance still running. mStatus = " + mStatus.ToString());
			}
			lock (this)
			{
				mCurrentIteration = 0;

				ThreadPoolData threadData;

				// Playing is set before the worker is queued, so any status query from now on goes
				// through WaitUntilFinished.
				mStatus = RecordingStatus.Playing;
				mFromProcToCtrl.Read(); // Needed to enable the processor interface
				mFromProcToCtrl.Write(1);

				// This clears signals left over from an earlier run so WaitAny cannot return a
				// stale result.
				foreach (EventWaitHandle wh in mWaitEvents)
				{
					wh.Reset();
				}
				mWorkerStarted.Reset();
				mWorkerFinished.Reset();

				threadData = new ThreadPoolData
				{
					mBuffer = csb,
					mIterations = iterations,
					mTimeoutMillisec = msTimeout,
				};

				ThreadPool.QueueUserWorkItem(SendWorkerThread, threadData);
			}
		}

		///<summary>
		///non blocking waits until the control stream status register equals expectedStatusValue
		///</summary>
		public RecordingStatus WaitUntilStarted(int timeoutMillisecs, int expectedStatusValue)
		{
			lock (this)
			{
				// Only a running playback is waited on. Any other state is returned as it is.
				if (mStatus != RecordingStatus.Playing)
				{
					return mStatus;
				}
				long startTime = HiPerfTimer.TimeStamp;
				// This first waits for the worker to begin, then polls the status register until
				// it holds the expected value or the overall timeout passes.
				bool retval = mWorkerStarted.WaitOne(timeoutMillisecs);
				if (!retval)
				{
					return RecordingStatus.TimedOut;
				}
				while (mRegCntrlStreamStatus.Read32() != expectedStatusValue)
				{
					// give control stream ISR chance to execute. 
					Thread.Sleep(0);

					long ValueReadTime = HiPerfTimer.TimeStamp;
					// on fast machines we may need to wait a bit longer.
					do
					{ /* waiting */
					} while (!HiPerfTimer.ElaspedTimeHasOccurred(ValueReadTime, .0001));

					if (HiPerfTimer.ElapsedTime_mS(startTime, HiPerfTimer.TimeStamp) > timeoutMillisecs)
					{
						return RecordingStatus.TimedOut;
					}
				}
				return RecordingStatus.Playing;
			}
		}

		/// <summary>
		/// Blocking wait until the processor SendBuffer() completes. (Or DMA times out)
		/// Returns status of SendWorkerThread
		/// </summary>
		public RecordingStatus WaitUntilFinished(int msTimeout
			, out int currentIteration, out int currentStatus)
		{
			lock (this)
			{
				if (mStatus != RecordingStatus.Playing)
				{
					currentIteration = mCurrentIteration;
					currentStatus = mRegCntrlStreamStatus.Read32();

					// Playback is already over, so the processor interface is turned off and the
					// worker is joined before the status is reported.
					mFromProcToCtrl.Write(0);

					string context = "RecordingControl.Send()";
					WaitForWorker(context);

					return mStatus;
				}

				RecordingStatus retVal = RecordingStatus.Error;

				try
				{
					mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "Waiting {0} (ms) for SendWorkerThread", msTimeout));
					int whichEvent;


					EventWaitHandle[] waitList = mWaitEvents;

					// A timeout of 0 only polls, which is how UpdateStatus uses this method. On
					// timeout WaitAny returns the WaitTimeout value.
					whichEvent = WaitHandle.WaitAny(waitList, msTimeout);
					mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "Wait for SendWorkerThread done. whichEvent={0}", (WaitHandleEvents)whichEvent));

					// The error cases set mStatus before throwing, so the finally block still
					// shuts down and joins the worker.
					switch (whichEvent)
					{
						case (int)WaitHandleEvents.WaitTimeout:
							retVal = RecordingStatus.TimedOut;
							break;

						case (int)WaitHandleEvents.NormalComplete:
							mStatus = RecordingStatus.Complete;
							retVal = RecordingStatus.Complete;
							break;

						case (int)WaitHandleEvents.VisaTimeOut:
							mStatus = RecordingStatus.Error;
							throw new HardwareTimeoutException("Register recording playback timeout.");

						case (int)WaitHandleEvents.VisaUnknown:
							mStatus = RecordingStatus.Error;
							throw new VisaException("Unknown VISA exception occurred during RecordingControl.Send() DMA write.");

						case (int)WaitHandleEvents.ErrorUnknown:
							mStatus = RecordingStatus.Error;
							throw new InternalApplicationException("Unknown exception occurred during RecordingControl.Send() DMA write.");

						case (int)WaitHandleEvents.Abort:
							mStatus = RecordingStatus.Aborted;
							retVal = RecordingStatus.Aborted;
							break;
					}

				}
				finally
				{
					// A timeout leaves mStatus as Playing and the worker running. Every other
					// outcome turns the interface off and waits for the worker.
					if (mStatus != RecordingStatus.Playing)
					{
						mFromProcToCtrl.Write(0);

						string context = "RecordingControl.Send()";
						WaitForWorker(context);
					}
				}
				currentIteration = mCurrentIteration;
				currentStatus = mRegCntrlStreamStatus.Read32();
				return retVal;
			}
		}

		public void Abort()
		{
			lock (this)
			{
				mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "+Abort"));

				// Aborted is set first so a concurrent WaitUntilFinished treats playback as ended.
				mStatus = RecordingStatus.Aborted;

				mFromProcToCtrl.Write(0);
				mWaitEvents[(int)WaitHandleEvents.Abort].Set();
				WaitForWorker("RecordingControl.Abort()");
			}
		}
		#endregion

		#region Tool Methods
		/// <summary>
		/// Waits for the specified interrupt line with a timeout
		/// </summary>
		/// <param name="waitForEventObject">event object</param>
		/// <param name="timeout">timeout in milliseconds</param>
		/// <returns></returns>
		public void WaitForEvent(ICoreWaitObject waitForEventObject, int timeout)
		{
			mMasterDriver.WaitForEvent(waitForEventObject, timeout);
		}

		/// <summary>
		/// Clears the event on the object specified
		/// </summary>
		/// <param name="waitForEventObject">event object</param>
		public void ClearEvent(ICoreWaitObject waitForEventObject)
		{
			mMasterDriver.ClearEvent(waitForEventObject);
		}

		/// <summary>
		/// Wait for the specified amount of time.
		/// </summary>
		/// <param name="sec">Seconds to wait.</param>
		public void Wait(double sec)
		{
			mMasterDriver.Wait(sec);
		}

		/// <summary>
		/// Waits for a particular register-read using the supplied driver's virtual address
		/// </summary>
		/// <param name="driver">driver whose virtual address is to be used</param>
		/// <param name="offset">register address to write</param>
		/// <param name="anyMask"></param>
		/// <param name="matchMask"></param>
		/// <param name="matchValue"></param>
		public void WaitForRead(IRecordingDriver driver, int offset, int anyMask, int matchMask, int matchValue)
		{
			throw new NotImplementedException("WaitForRead is not supported.");
		}

		/// <summary>
		/// Waits for the bus and then tells the Master Driver to move ahead.
		/// Note that this does not wait for outstanding commands on
		/// other slaves.
		/// </summary>
		public void Synchronize()
		{
			mMasterDriver.Synchronize();
		}
		#endregion

		#region Internal Implementation
		protected void WaitForWorker(string context)
		{
			lock (this)
			{
				// This asks the worker to stop at its next check and allows 500 ms. If that fails
				// it writes to the interrupt status register and allows 2 s more, then throws.
				mAbortWorker = true;
				const int timeout = 500;
				if (!mWorkerFinished.WaitOne(timeout))
				{
					if (mRegIntGpEventStatus != null)
					{
						int value = mRegIntGpEventStatus.DriverRead();
                        mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "Control stream worker thread not terminated ... IntGpEventStatus=0x{0:x}... Attempt kernel interrupt recovery", value));
                        mRegIntGpEventStatus.Value = unchecked((int)0x80000003);
						mRegIntGpEventStatus.DriverWrite();
					}
					if (!mWorkerFinished.WaitOne(2000))
					{
						string msg = $"{context}: Control stream worker thread not terminated.";
						mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, msg));
						throw new InternalApplicationException(msg);
					}
				}
			}
		}

		private void SendWorkerThread(object o)
		{
			ThreadPriority originalPriority = Thread.CurrentThread.Priority;
			try
			{
				mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "+SendWorkerThread"));


				var threadData = (ThreadPoolData)o;
				{
					// This releases WaitUntilStarted once the worker is actually running.
					mWorkerStarted.Set();
					RecordingMasterDriver driver = mMasterDriver;
					IRecordingBuffer buffer = threadData.mBuffer;

					int timeout = threadData.mTimeoutMillisec;
					mAbortWorker = false;

					// ensure that the recording control stream interface is turned on.
					mControlStreamEnable.Write(1);
					mFromProcToCtrl.Write(1);

					int iterations = threadData.mIterations;

					// An iteration count of zero or less runs until aborted.
					bool iterforever = (iterations < 1); //zero or less is run forever.

					if (iterations != 1) // for one iteration, leave the priority alone (otherwise set to highest)
					{
						Thread.CurrentThread.Priority = ThreadPriority.Highest;
					}
					// set the status to something that is not complete
					mRegCntrlStreamStatus.Write32(-1);
					mCurrentIteration = 1; // setting to non-zero value.
					if (iterations == 1)
					{
						driver.SendControlBuffer(threadData.mBuffer, timeout);
						if (mAbortWorker)
						{
							mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "SendWorkerThread ({0}) aborting", buffer.StreamCompleteValue));
							return;
						}
					}
					else
					{
						//this loop runs the buffer, each iteration, the buffer section increases
						while (iterforever || mCurrentIteration <= iterations)
						{
							int start, length;
							// Example with MainSectionIndex 10, EndSectionIndex 50, BufferIndex 60
							// and 3 iterations: the sends cover [0,50), [10,50) and [10,60). With
							// iterforever the last branch is never taken.
							if (mCurrentIteration == 1) // the first iteration uses the end section
							{
								start = 0;
								length = threadData.mBuffer.EndSectionIndex - start;
							}
							else if (mCurrentIteration == iterations) // the last iteration excludes the up arrow section
							{
								start = threadData.mBuffer.MainSectionIndex;
								length = threadData.mBuffer.BufferIndex - start; // including the loopback section
							}
							else // all middle iterations excludes the end (thus this exclude the up arrow section)
							{
								start = threadData.mBuffer.MainSectionIndex;
								length = threadData.mBuffer.EndSectionIndex - start; //not including the end section
							}

							driver.SendControlBufferPartial(threadData.mBuffer, timeout, start, length);
							if (mAbortWorker)
							{
								mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "SendWorkerThread ({0}) aborting", buffer.StreamCompleteValue));
								return;
							}
							if (!iterforever && mCurrentIteration == iterations)
								break;
							// The cap keeps the counter from overflowing when running forever.
							if (mCurrentIteration < int.MaxValue)
								mCurrentIteration++;
						}
					}

					mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "SendWorkerThread checking for value: {0}", buffer.StreamCompleteValue));

					// This waits for the hardware to report the buffer's completion value,
					// checking the abort flag on both sides of each sleep.
					while (mRegCntrlStreamStatus.Read32() != buffer.StreamCompleteValue)
					{
						if (mAbortWorker)
						{
							mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "SendWorkerThread ({0}) aborting", buffer.StreamCompleteValue));
							return;
						}
						Thread.Sleep(1); //so we're not taking up a whole CPU 
										 // it also gives the interrupt-handler thread a chance to catch the proper interrupt
						if (mAbortWorker)
						{
							mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "SendWorkerThread ({0}) aborting", buffer.StreamCompleteValue));
							return;
						}
					}
					mFromProcToCtrl.Write(0);
					// The interface is turned off before completion is signalled, so a woken
					// waiter sees it already off.
					mWaitEvents[(int)WaitHandleEvents.NormalComplete].Set();
				}
			}
			catch (VisaException ex)
			{
				mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "SendWorkerThread VISA Exception. Error code: {0}", ex.ErrorCode));
				// Catch VISA exceptions, SetEvent, and throw in foreground thread.
				try
				{
					mFromProcToCtrl.Write(0);
				}
				catch { }

				// This single VISA error code is reported as a playback timeout. All other VISA
				// errors are reported as unknown.
				if (ex.ErrorCode == unchecked((int)0xbfff0015))
				{
					mWaitEvents[(int)WaitHandleEvents.VisaTimeOut].Set();
				}
				else
				{
					mWaitEvents[(int)WaitHandleEvents.VisaUnknown].Set();
				}
			}
			catch (Exception ex)
			{
				mLogger.LogAppend(new LoggingEvent(LogLevel.Error, "SendWorkerThread unknown exception2: {0}", ex.Message));
				try
				{
					mFromProcToCtrl.Write(0);
				}
				catch { }

				mWaitEvents[(int)WaitHandleEvents.ErrorUnknown].Set();
			}
			finally
			{
				// Finished is always signalled, even after an abort or an exception, so
				// WaitForWorker and the next Start are never left waiting.
				Thread.CurrentThread.Priority = originalPriority;
				mWorkerFinished.Set();
				mLogger.LogAppend(new LoggingEvent(LogLevel.Info, "-SendWorkerThread"));
			}
		}

		private void UpdateStatus()
		{
			// This polls with a zero timeout. It may throw when the worker reported an error.
			if (mStatus == RecordingStatus.Playing)
			{
				int i, v;
				WaitUntilFinished(0, out i, out v);
			}
		}

		private class ThreadPoolData
		{
			internal IRecordingBuffer mBuffer;
			internal int mIterations;
			internal int mTimeoutMillisec;
		}
		#endregion
		#endregion
	}
	#endregion
}
