using System;

using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core.Events;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Register;


namespace Agilent.ModularInstruments.Core.Recording
{


	/// <summary>
	/// Drive and control a register recording on a instrument that has register recording capability.
	/// </summary>
	public class RecordingMasterDriver : RecordingDriver
	{
        readonly IRegDriver mRegDriver;
        // The BAR address of the persistent control stream BAR containing control_stream_downloader.
		readonly AddressSpace mControlStreamBAR;

        readonly IRegister mResume;
        readonly IRegister mEvent;
        readonly IRegister mControlStreamTimer;
        readonly IRegister mTimeoutTimer;
        readonly int mTimeoutMask;
		readonly IRegister mProgress;

		/// <summary>
		/// Create a register recording driver for a master device.
		/// </summary>
		/// <param name="sessionArray">The session array.</param>
		/// <param name="regDriver">The base driver.</param>
		/// <param name="controlStreamBarAddress">The BAR space of the host carrier containing the register recording FPGA IP.</param>
		/// <param name="ResumeReg">The resume register.</param>
		/// <param name="EventReg">The event register.</param>
		/// <param name="ControlStreamTimerReg">The control stream timer register.</param>
		/// <param name="ControlStreamStatusReg">The control stream status register.</param>
		/// <param name="TimeoutTimerReg">The timeout timer register, or null.</param>
		/// <param name="TimeoutMask">The event mask of the timeout event.</param>
		/// <param name="ProgressReg">The progress register, or null.</param>
		/// <param name="ControlStreamPeerForwardingAddr">The address of the control stream peer forwarding address register.</param>
		/// <param name="ArbEmbeddedControlPeerForwardingAddr">The address of the arb embedded control peer forwarding address register.</param>
		public RecordingMasterDriver(ISession[] sessionArray, IRegDriver regDriver, AddressSpace controlStreamBarAddress,
			IRegister ResumeReg, IRegister EventReg, IRegister ControlStreamTimerReg, IRegister ControlStreamStatusReg,
			IRegister TimeoutTimerReg, int TimeoutMask, IRegister ProgressReg, int ControlStreamPeerForwardingAddr, int ArbEmbeddedControlPeerForwardingAddr)
			: base(sessionArray)
		{
			mRegDriver = regDriver;
			mControlStreamBAR = controlStreamBarAddress;
			mResume = ResumeReg;
			mControlStreamTimer = ControlStreamTimerReg;
			mEvent = EventReg;
			mTimeoutTimer = TimeoutTimerReg;
			mTimeoutMask = TimeoutMask;
			mProgress = ProgressReg;

			// The master owns the buffer; slave drivers share this instance through their
			// constructor.
			RecordingBuffer = new RecordingBuffer(0x4000, ControlStreamStatusReg.Offset, ControlStreamPeerForwardingAddr,
				ArbEmbeddedControlPeerForwardingAddr);
		}

		/// <summary>
		/// Slaves read this value through their master.
		/// </summary>
		public override bool Record { get; set; }
		/// <summary>
		/// The master writes to its own registers, so forwarding is turned off instead of on.
		/// </summary>
		public override void EnablePeerForwarding() { DisablePeerForwarding(); }

		public override void Wait(double secs)
		{
			// The timer counts 100 ns ticks, rounded to nearest; example: 0.001 s becomes 10000
			// ticks.
			int ticks = (int)(secs / 100e-9 + 0.5);
			// Zero or negative delays record nothing.
			if (ticks <= 0) return;
			// The write is recorded, so the delay happens during replay, not now.
			mControlStreamTimer.Write32(this, ticks);
		}
        
        
		public override void WaitForEvent(ICoreWaitObject waitForEventObject, int timeout)
		{
			int mask = waitForEventObject.EventMask;
            // The timeout is applied only when a timeout timer register was supplied.
            if (timeout > 0 && mTimeoutTimer != null) //Set Timeout
            {
                // Clears any earlier timeout event so it cannot end this wait at once.
                mEvent.Write32(this, mTimeoutMask); //reset Timeout event
                // Multiplying by 10000 turns milliseconds into 100 ns ticks; example: 5 ms becomes
                // 50000.
                mTimeoutTimer.Write32(this, timeout * 10000);  //set delay time
                // Either the requested event or the timeout lets the stream continue.
                mask |= mTimeoutMask; //Add possibility of Timeout Event
            }
            // The resume mask must be written before the stalled write, since the stream stops at
            // that write.
            mResume.Write32(this, mask); //Write selected mask to resume register
            // Int32.MinValue is the top bit, the same as RecordingBuffer.STALL_BIT; RegWrite ORs
            // it into the next address word.
            mStall = Int32.MinValue; //Add the Stall bit to next write
            mEvent.Write32(this, mask);  //Write select mask to the event register - this is the event that will stall this and all control streams

            // RegWrite also clears it; clearing here keeps the stall limited to that one write.
            mStall = 0; //Clear stall
        }

        public void ClearEvent(ICoreWaitObject clearEventObject)
        {
            mEvent.Write32(this, clearEventObject.EventMask);
        }

		public override void Synchronize()
		{
			// Records the current buffer index into the progress register when one was supplied.
			mProgress?.Write32(this, RecordingBuffer.BufferIndex);
		}

		public override void SendControlBuffer(IRecordingBuffer csb, int timeout)
		{
			// The timeout is applied only during this download and reset to the default
			// afterwards.
			mRegDriver.VisaTimeOut(mControlStreamBAR, timeout);
			// Only the used words up to BufferIndex are sent, not the spare capacity.
			mRegDriver.FifoWrite(mControlStreamBAR, csb.Buffer, csb.BufferIndex);
			mRegDriver.VisaTimeOutDefault(mControlStreamBAR);
		}

		public override void SendControlBufferPartial(IRecordingBuffer csb, int timeout, int startIndex, int length)
		{
			mRegDriver.VisaTimeOut(mControlStreamBAR, timeout);
			// Sends length words starting at startIndex.
			mRegDriver.FifoWrite(mControlStreamBAR, csb.Buffer, length, startIndex);
			mRegDriver.VisaTimeOutDefault(mControlStreamBAR);
		}
	}
}
