using System;
using System.Collections.Generic;
using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core.Flash;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Register;

namespace Core.Tests
{
    /// <summary>
    /// The carrier flash as the library lays it out (NumonyxFlash on the common registers, V2
    /// layout), on the simulated session, with a file system of one string and one binary file.
    /// </summary>
    internal sealed class FlashRig : IDisposable
    {
        public const int NotesFile = 2, BinaryFile = 6;
        public readonly Sim Sim = new Sim();
        public readonly NumonyxFlash Flash;
        public readonly FlashFileSystem Files;

        public FlashRig()
        {
            var defs = new CommonRegDefs(null, null, null, null, null, CommonRegDefs.CommonRegAddr_V2);
            var factory = new RegFactory(null, Reg32.ConstructReg);
            IRegister[] regs = factory.CreateRegArray(defs.RegDefs_Common, typeof(eCommonReg), Sim.Driver, "Rig");
            factory.CreateBitFields(defs.BFdefs_ComCarr, regs, "Rig");
            var cmd = (Reg32)regs[(int)eCommonReg.FlashCmd];
            var status = (Reg32)regs[(int)eCommonReg.Status];
            var events = (Reg32)regs[(int)eCommonReg.Event];
            factory.CreateBitFields(defs.BFdefs_Status, status, "Rig");
            factory.CreateBitFields(defs.BFdefs_Event, events, "Rig");
            foreach (IRegister reg in regs)
                reg.Apply(true);
            var buffer = new Buffer32("Rig_Flash", AddressSpace.BAR0, CommonRegAddr.FlashBufAddr, (int)BufferSize.Flash, Sim.Driver);
            Flash = new NumonyxFlash(0x1000000, 0x20000, 0x7f, 0x8000, 4, null, events.Field((uint)EventBF.Error), false,
                status.Field((uint)StatusBF.FlashBusy), cmd.Field(0), cmd.Field(1), cmd.Field(2),
                (Reg32)regs[(int)eCommonReg.FlashLength], buffer, null);
            Files = new FlashFileSystem(Flash, new List<FlashFileInfo>
            {
                new FlashFileInfo(NotesFile, FlashFileType.String, 128, 124u, 8192u),
                new FlashFileInfo(BinaryFile, FlashFileType.Binary, 127, 0u, 32768u)
            });
        }

        public void Dispose()
        {
            Sim.Dispose();
        }
    }
}
