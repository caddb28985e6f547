/*
 * Base for carrier-board modules that brings the carrier up through a fixed sequence of register
 * writes and gives access to carrier registers by enum. Registers come from the module's
 * RegManager, which must be an EigerReg. The read and write helpers cast it and fetch the register
 * at the EigerCarrierReg index. InitializeCarrier issues its writes strictly in order, with
 * busy-wait and sleeping pauses between some steps.
 */
using Agilent.ModularInstruments.Core.Register;
using System;
using Agilent.ModularInstruments.Common.IO;
using System.Collections.Generic;
using Agilent.ModularInstruments.Core.Utility;
using System.Threading;
using Timer = Agilent.ModularInstruments.Core.Utility.Timer;

namespace Agilent.ModularInstruments.Core.Module
{
    public abstract class EigerCarrierModule : AbstractCoreModule
    {
        protected EigerCarrierModule(IApiSession apiSession, 
            string moduleName, 
            int moduleType, 
            ISession visaSession, 
            IRegDriver regDriver, 
            Dictionary<string, string> options)
            : base(apiSession, moduleName, moduleType, visaSession, regDriver, options)
        {
        }

        // Often we need to cast the RegManager member to EigerReg
        // so provide a convenience method to do so.
        public EigerReg EigerReg
        { get { return RegManager as EigerReg; } }

        /// <summary>
        /// The writes run one at a time in this order with pauses after some of them, so moving a
        /// step changes what the hardware has received when the next one arrives. Both
        /// FirmwareVersion reads discard their result.
        /// </summary>
        protected void InitializeCarrier()
        {
            WriteCarrierRegister(EigerCarrierReg.F00LbTimeout, 2048);
            ReadCarrierRegister(EigerCarrierReg.FirmwareVersion);
            WriteCarrierRegister(EigerCarrierReg.ModeAndControl1, 393216);
            WriteCarrierRegister(EigerCarrierReg.SpecialCommand4, 1073741824);
            // MainBoardPowerControl is raised in five steps, each keeping the previous bits and
            // adding one more (3, then +1024, +16, +32, +512), with a short spin delay after each.
            WriteCarrierRegister(EigerCarrierReg.MainBoardPowerControl, 3);
            Timer.SpinDelay(0.001);
            WriteCarrierRegister(EigerCarrierReg.MainBoardPowerControl, 1027);
            Timer.SpinDelay(.001);
            WriteCarrierRegister(EigerCarrierReg.MainBoardPowerControl, 1043);
            Timer.SpinDelay(.001);
            WriteCarrierRegister(EigerCarrierReg.MainBoardPowerControl, 1075);
            Timer.SpinDelay(.001);
            WriteCarrierRegister(EigerCarrierReg.MainBoardPowerControl, 1587);
            Timer.SpinDelay(.001);
            WriteCarrierRegister(EigerCarrierReg.SpecialCommand4, 1073741824);
            // Thread.Sleep blocks the calling thread for 10 ms here and for a full second further
            // down, so the whole sequence takes more than one second.
            Thread.Sleep(10);
            WriteCarrierRegister(EigerCarrierReg.TbDevicesControlsStatus, 0);
            Timer.SpinDelay(.001);
            WriteCarrierRegister(EigerCarrierReg.ModeAndControl1, 4194304);
            WriteCarrierRegister(EigerCarrierReg.SpecialCommand4, 1107427328);
            WriteCarrierRegister(EigerCarrierReg.ExternalClockLevel, 134217728);
            WriteCarrierRegister(EigerCarrierReg.MainControl13, 0);
            WriteCarrierRegister(EigerCarrierReg.MainControl13, 268435456);
            WriteCarrierRegister(EigerCarrierReg.MezzJtag, 0);
            WriteCarrierRegister(EigerCarrierReg.EepromSpi, 0);
            // Values with bit 31 set appear as negative literals because the parameter is Int32.
            WriteCarrierRegister(EigerCarrierReg.IntRefVcDac, -2147483648);
            WriteCarrierRegister(EigerCarrierReg.ExternalOffsetLevel, -1476395008);
            WriteCarrierRegister(EigerCarrierReg.F00LbTimeout, 2048);
            WriteCarrierRegister(EigerCarrierReg.F00DmaTimeout, 65535);
            ReadCarrierRegister(EigerCarrierReg.FirmwareVersion);
            WriteCarrierRegister(EigerCarrierReg.F00IndBufId, 0);
            Thread.Sleep(1000);
            WriteCarrierRegister(EigerCarrierReg.VoltageMonitoringReset, 268435456);
            WriteCarrierRegister(EigerCarrierReg.VoltageMonitoringAveraging, 536870912);
            WriteCarrierRegister(EigerCarrierReg.VoltageMonitoringUnipolarSetup, 2063532032);
            WriteCarrierRegister(EigerCarrierReg.VoltageMonitoringBipolarSetup, 2063597568);
            WriteCarrierRegister(EigerCarrierReg.VoltageMonitoringConversion, -2147483648);
            WriteCarrierRegister(EigerCarrierReg.F00SysMon, 1);
            WriteCarrierRegister(EigerCarrierReg.F00SysMonSeq0, 1792);
            WriteCarrierRegister(EigerCarrierReg.F00SysMonSeq1, 0);
            WriteCarrierRegister(EigerCarrierReg.F00SysMonConfig2, 10240);
            WriteCarrierRegister(EigerCarrierReg.F00SysMonConfig0, 32768);
            WriteCarrierRegister(EigerCarrierReg.F00SysMonConfig1, 8206);
            WriteCarrierRegister(EigerCarrierReg.F00SysMonAlarm3OtUpper, 48515);
            WriteCarrierRegister(EigerCarrierReg.F00SysMonAlarm7OtLower, 45955);
            WriteCarrierRegister(EigerCarrierReg.SpecialCommand4, 1107951616);
        }

        /// <summary>
        /// Casts RegManager directly, so a manager that is not an EigerReg throws
        /// InvalidCastException, whereas the EigerReg property returns null instead.
        /// </summary>
        internal void WriteCarrierRegister(EigerCarrierReg reg, Int32 value)
        {
            ((EigerReg)RegManager).GetReg_EigerCarrier(reg).Write(value);
        }

        /// <summary>
        /// Returns the register's Read result widened to Int64.
        /// </summary>
        internal Int64 ReadCarrierRegister(EigerCarrierReg reg)
        {
            return ((EigerReg)RegManager).GetReg_EigerCarrier(reg).Read();
        }

        #region IDriver Members


        /// <summary>
        /// Empty override, so this class enables no event handling.
        /// </summary>
        protected override void EnableEventHandling() { }
        #endregion
    }
}
