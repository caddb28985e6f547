/*
 * Wraps a Reg32 whose bit fields follow one enum type, and enumerates those fields.
 */
using System;
using System.Collections;

namespace Agilent.ModularInstruments.Core.Register
{
    /// <summary>
    /// Callers that know a register's bit-field enum wrap the register in this and use the wrapper
    /// as the register.
    /// </summary>
    public class Reg32Enumerable : IEnumerable
    {
        protected Reg32 mReg;

        public Reg32Enumerable(Reg32 r, Type bfEnumType, bool relaxedTypeChecking)
        {
            // Unless relaxedTypeChecking is set, the register's field enum must be exactly
            // bfEnumType or an ArgumentException names both types; with relaxed checking any
            // register is accepted.
            if (!relaxedTypeChecking && r.BFType != bfEnumType)
            {
                throw new ArgumentException(String.Format("Register {0} has bit fields of {1}, not {2}.", r.Name, r.BFType, bfEnumType));
            }
            mReg = r;
        }

        public Reg32 GetReg
        {
            get { return mReg; }
        }

        /// <summary>
        /// Returns the same register as GetReg.
        /// </summary>
        public Reg32 Reg32
        {
            get { return mReg; }
        }

        public int Value
        {
            get { return mReg.Value; }
            // Goes through Reg32.Value, so locked bits keep their value and the register is marked
            // for Apply only when the value changes.
            set { mReg.Value = value; }
        }

        public void Write(int value)
        {
            mReg.Write(value);
        }

        public void Apply(bool forceApply)
        {
            mReg.Apply(forceApply);
        }

        public void Apply(IRegDriver driver, bool forceApply)
        {
            mReg.Apply(driver, forceApply);
        }

        public IEnumerator GetEnumerator()
        {
            // Hands out the register's own enumerator, so the items and their order are the
            // register's.
            return mReg.GetEnumerator();
        }
    }
}
