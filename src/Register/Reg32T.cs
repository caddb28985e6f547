/*
 * Gives typed access to a Reg32's bit fields through an enum type. The enum-to-UInt32 converter is
 * built once in the constructor and reused on every Field lookup.
 */
using System;
using Agilent.ModularInstruments.Core.Utility;

namespace Agilent.ModularInstruments.Core.Register
{
    public class Reg32T<TBitFieldEnum> : Reg32Enumerable
        where TBitFieldEnum : struct
    {
        private Func<TBitFieldEnum, UInt32> EnumToInt;

        public Reg32T(Reg32 r) 
            : this(r, false)
        {
            
        }

        public Reg32T(Reg32 r, Boolean bRelaxedTypeChecking) 
            : base(r, typeof(TBitFieldEnum), bRelaxedTypeChecking)
        {
            EnumToInt = UnitUtil.CreateFromEnumConverter<TBitFieldEnum, UInt32>();
        }

        public IBitField Field(TBitFieldEnum enumIndex)
        {
            UInt32 idx = EnumToInt(enumIndex);

            // Indexes below the register's FirstBF throw instead of being passed on to the
            // register.
            if (idx < mReg.FirstBF)
            {
                throw new Exception(
                        String.Format("BitField {0} is not valid for Register {1}.", 
                              enumIndex.ToString(), mReg.Name));
            }

            return mReg.Field(idx);
        }

    }
}
