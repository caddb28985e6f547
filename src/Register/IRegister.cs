/*
 * Defines the contract of a register: a shadow value of 32 or 64 bits at an offset, read from and
 * written to the hardware through a register driver, with its bit fields, lock bits and group
 * dirty bit.
 */
using Agilent.ModularInstruments.Core.Utility;

namespace Agilent.ModularInstruments.Core.Register
{
    public interface IRegister
    {
        int SizeInBytes { get; }
        int Value32 { get; set; }
        long Value64 { get; set; }
        bool DumpHW { get; set; }
        IRegDriver Driver { get; }
        string Name { get; }
        string NameBase { get; }
        int Offset { get; }
        RegType RegType { get; }
        IDirtyBit GroupDirtyBit { get; set; }
        int FirstBF { get; }
        int LastBF { get; }
        int NumBitFields { get; }

        IBitField GetField(uint i);
        void VerifyBitFields();

        int Read32();
        void Write32(int registerValue);
        void Write32(IRegDriver driver, int registerValue);
        void Write64(IRegDriver driver, long registerValue);
        void UpdateRegVal();
        void UpdateRegVal32(int value);
        void UpdateRegVal64(long value);
        void Apply(bool forceApply);
        void Apply(IRegDriver driver, bool forceApply);

        void LockBits32(int lockMask);
        void LockBits64(long lockMask);
        void LockBits(int startBit, int bitCount);
        void LockBits();
        void UnlockBits(int startBit, int bitCount);
        void UnlockBits();
        long GetLockMask64();
    }
}
