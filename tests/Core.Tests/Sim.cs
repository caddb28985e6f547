using System;
using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Utility;

namespace Core.Tests
{
    /// <summary>
    /// A MockSession with the library's HardwareSimulation on it and a PCIe driver over BAR0.
    /// </summary>
    internal sealed class Sim : IDisposable
    {
        public readonly MockSession Session = new MockSession(1, 3);
        public readonly HardwareSimulation Hardware;
        public readonly PCIeRegDriver Driver;

        public Sim()
        {
            Hardware = new HardwareSimulation(Session);
            Session.WriteNotify = Hardware.WriteNotify;
            Driver = new PCIeRegDriver(new ISession[] { Session, Session, Session, Session }, AddressSpace.BAR0);
        }

        public void Dispose()
        {
            Hardware.Dispose();
            Session.Dispose();
        }
    }
}
