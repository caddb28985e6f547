using System;

using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core.Events;
using Agilent.ModularInstruments.Interfaces.Core;

namespace Agilent.ModularInstruments.Core.Recording
{
    /// Drive and control a register recording on a instrument that has register recording capability.
    public class RecordingSlaveDriver : RecordingDriver
    {
        /// <summary>
        /// The shift used for this slave's forwarded addresses; 1 or 2 depending on how the module
        /// addresses registers.
        /// </summary>
        private readonly int mOffsetShift;

        /// Create a register recording driver for a slave device.
        public RecordingSlaveDriver(ISession[] sessions, AddressSpace addressSpace, int internalBAR,
            IRecordingDriver masterRegDriver)
            : this(sessions, addressSpace, internalBAR, 2, masterRegDriver)
        { }

        /// <param name="sessions">The session array.</param>
        /// <param name="addressSpace">The BAR space of the host carrier containing the register recording FPGA IP.</param>
        /// <param name="internalBAR">The BAR address of the registers being written to.</param>
        /// <param name="offsetShift">The address shift amount.  Accounts for legacy BSP.  Set 1 or 2 depending on how registers are addressed withing a BAR page.</param>
        /// <param name="masterRegDriver">The master device's driver. This is the device containing the component which downloads the register recording BAR
        /// and then does the execution.</param>
        public RecordingSlaveDriver(ISession[] sessions, AddressSpace addressSpace, int internalBAR, int offsetShift,
            IRecordingDriver masterRegDriver)
            : base(sessions, addressSpace, internalBAR, masterRegDriver)
        {
            mOffsetShift = offsetShift;
        }

        /// <summary>
        /// Passes the Record value to the master driver, since there can be only one Record boolean associated with the control FPGA.
        /// </summary>
        public override bool Record { get { return mMasterDriver.Record; } set { throw new NotImplementedException("Use RecordingControl or RecordingMasterDriver to set Record"); } }

        /// <inheritdoc/>
        public override void EnablePeerForwarding() { RecordingBuffer.EnablePeerForwarding(mPeerForwardedModulesBAR, mOffsetShift); }

        /// <inheritdoc/>
        public override void Wait(double delay) { mMasterDriver.Wait(delay); }

        /// <inheritdoc/>
        public override void WaitForEvent(ICoreWaitObject waitForEventObject, int timeout)
        {
            // Only the master's event registers can stall the stream.
            throw new NotImplementedException("Currently the register recording cannot wait for non-master events");
        }

        /// <inheritdoc/>
        public override void Synchronize() { }

        /// <inheritdoc/>
        public override void SendControlBuffer(IRecordingBuffer csb, int timeout)
        {
            // Only the master holds the control stream BAR to download into.
            throw new NotImplementedException("SendControlBuffer is only implemented in master reg driver");
        }

        /// <inheritdoc/>
        public override void SendControlBufferPartial(IRecordingBuffer csb, int timeout, int startIndex, int length)
        {
            throw new NotImplementedException("SendControlBuffer is only implemented in master reg driver");
        }

        /// The master reg driver.
        public IRecordingDriver Master { get { return mMasterDriver; } }
    }
}
