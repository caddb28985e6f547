/*
 * Converts signal levels between volts or volts RMS and dBm with fixed logarithmic formulas, and
 * builds generated methods that turn an enumeration into a number type, or a number into an
 * enumeration, without boxing. Each builder defines a DynamicMethod with one argument, loads that
 * argument, and adds one signed conv instruction only when the source and target byte sizes
 * differ. It then returns the method as a typed delegate. EmitConversionOpcode picks that
 * instruction from the shared table of 1-, 2-, 4- and 8-byte conversions. Every builder call emits
 * and compiles a new method.
 */
using System;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace Agilent.ModularInstruments.Core.Utility
{
	/// <summary>
	/// provides some unit utility functions
	/// </summary>
	public class UnitUtil
	{
        // These are all of the available conversion op codes.
        // These are the ops for 1, 2, 4, and 8 bytes.
        private static readonly OpCode[] _converterOpCodes =
        {
            OpCodes.Conv_I1,
            OpCodes.Conv_I2,
            OpCodes.Conv_I4,
            OpCodes.Conv_I8
        };

		/// <summary>
		/// Converts between units used in the comms class
		/// </summary>
		/// <param name="inValue">input value</param>
		/// <param name="inUnits">input untis</param>
		/// <param name="outUnits">output units</param>
		/// <returns>converted value</returns>
		public static double Convert(double inValue, Units inUnits, Units outUnits)
		{
			// Each pair below is the exact inverse of its partner: 1 V gives 20*log10(1)+10 = 10
			// dBm, and 10 dBm gives 10^0 = 1 V.
			if ((inUnits == Units.Volts) && (outUnits == Units.dBm))
			{
				// Log10 of 0 is negative infinity and of a negative value is NaN; neither case
				// throws.
				return 20.0 * Math.Log10(inValue) + 10.0;
			}

			if ((inUnits == Units.dBm) && (outUnits == Units.Volts))
			{
				return Math.Pow(10.0, (inValue - 10.0) / 20.0);
			}

			// Same shape with a different offset: 1 vRMS gives 13.01 dBm, and 33.01 dBm gives 10^1
			// = 10 vRMS.
			if ((inUnits == Units.vRMS) && (outUnits == Units.dBm))
			{
				return 20.0 * Math.Log10(inValue) + 13.01;
			}

			if ((inUnits == Units.dBm) && (outUnits == Units.vRMS))
			{
				return Math.Pow(10.0, (inValue - 13.01) / 20.0);
			}
			// Any other pair ends here, including identical input and output units.
			throw new Exception("Unsupported unit conversion");
		}


        /// <summary>
        /// Implicit casting between enum underlying types on .NET relies on an internal .NET method that
        /// is used by default via the CLR.  The best performing alternatives are to use a generated method
        /// using Reflection.Emit, which I have done here.
        /// 
        /// Alternatives that perform 80% of the speed of this approach are Convert.ChangeType, which
        /// is extremely slow for this purpose, not to mention it takes and returns and object.
        /// You can also generate a method using Linq Expressions, but the Expression Trees themselves take
        /// a long time to initialize.
        /// 
        /// Use of these DynamicMethods to do the conversion itself can cause serious problems since it is easy
        /// to mess up the conversion, and then you generate invalid IL instructions.  JIT compiles those
        /// DynamicMethods and it causes an exception initializing the AppDomain.  For more information, run
        /// PEVerify on the output kappdomain.exe after a case where you're generating bad IL.
        /// </summary>
        /// <typeparam name="TEnum">The enum type to convert.</typeparam>
        /// <typeparam name="TResult">The desired underlying type to return.</typeparam>
        /// <returns>A function to convert an enumeration to another enumeration's underlying type.</returns>
        public static Func<TEnum, TResult> CreateFromEnumConverter<TEnum, TResult>()
            where TEnum : struct
            where TResult : struct
        {
            // grab the enum's underlying type - the enum is still a struct, it simply is not
            // the size added by whatever the underlying type is
            var enumType = Enum.GetUnderlyingType(typeof(TEnum));

            // generate a method with the appropriate enum parameter and return type.
            var dynamicMethod = new DynamicMethod(
                string.Format("__{0}_to_{1}", typeof(TEnum).Name, typeof(TResult).Name),
                typeof(TResult),
                new[] { typeof(TEnum) },
                true);
            // The true passed to the constructor above skips JIT visibility checks, so non-public
            // enum types can be used.
            var il = dynamicMethod.GetILGenerator();

            // ldarg.0 - load the first argument (the enum)
            il.Emit(OpCodes.Ldarg_0);

            // if the result type is not the size of the enum (but is a valid enum underlying type),
            // we need to convert.
            var resultSize = Marshal.SizeOf(typeof(TResult));
            // Sizes come from Marshal.SizeOf. An int-based enum to long (4 vs 8 bytes) emits
            // conv.i8, and a byte-based enum to int emits conv.i4. Equal sizes, such as an
            // int-based enum to uint, return the same bits with no instruction.
            if (resultSize != Marshal.SizeOf(enumType))
            {
                // convert to result type
                EmitConversionOpcode(il, resultSize);
            }

            // ret - return the result left on the eval stack
            il.Emit(OpCodes.Ret);

            // return the formed delegate
            return (Func<TEnum, TResult>)dynamicMethod.CreateDelegate(typeof(Func<TEnum, TResult>));
        }

        /// <summary>
        /// Implicit casting between enum underlying types on .NET relies on an internal .NET method that
        /// is used by default via the CLR.  The best performing alternatives are to use a generated method
        /// using Reflection.Emit, which I have done here.
        /// 
        /// Alternatives that perform 80% of the speed of this approach are Convert.ChangeType, which
        /// is extremely slow for this purpose, not to mention it takes and returns and object.
        /// You can also generate a method using Linq Expressions, but the Expression Trees themselves take
        /// a long time to initialize.
        /// 
        /// Use of these DynamicMethods to do the conversion itself can cause serious problems since it is easy
        /// to mess up the conversion, and then you generate invalid IL instructions.  JIT compiles those
        /// DynamicMethods and it causes an exception initializing the AppDomain.  For more information, run
        /// PEVerify on the output kappdomain.exe after a case where you're generating bad IL.
        /// </summary>
        /// <typeparam name="TInput">The type to convert into an enum.</typeparam>
        /// <typeparam name="TEnum">The desired underlying type of the enum.</typeparam>
        /// <returns>A function to convert an input type into an enumeration.</returns>
        public static Func<TInput, TEnum> CreateToEnumConverter<TInput, TEnum>()
            where TInput : struct
            where TEnum : struct
        {
            // grab the enum's underlying type - the enum is still a struct, it simply is not
            // the size added by whatever the underlying type is
            var enumType = Enum.GetUnderlyingType(typeof(TEnum));

            // generate a method with the appropriate enum parameter and return type.
            var dynamicMethod = new DynamicMethod(
                string.Format("__{0}_to_{1}", typeof(TInput).Name, typeof(TEnum).Name),
                typeof(TEnum),
                new[] { typeof(TInput) },
                true);
            var il = dynamicMethod.GetILGenerator();

            // ldarg.0 - load the first argument
            il.Emit(OpCodes.Ldarg_0);

            // if the input type is not the size of the enum (but is a valid enum underlying type),
            // we need to convert.
            var resultSize = Marshal.SizeOf(enumType);
            // Here the size tested is that of the enum's underlying type. A long input for an
            // int-based enum emits conv.i4 and keeps the low 32 bits. A short input for the same
            // enum also emits conv.i4.
            if (resultSize != Marshal.SizeOf(typeof(TInput)))
            {
                // convert to underlying type
                EmitConversionOpcode(il, resultSize);
            }

            // ret - return the result left on the eval stack
            il.Emit(OpCodes.Ret);

            // return the formed delegate
            return (Func<TInput, TEnum>)dynamicMethod.CreateDelegate(typeof(Func<TInput, TEnum>));
        }

        /// <summary>
        /// Chooses the conversion by byte size, using the position of the highest set bit of
        /// resultSize as the table index.
        /// </summary>
        private static void EmitConversionOpcode(ILGenerator il, int resultSize)
        {
            // Zero and negative sizes are refused before the loop, since no shift of them can
            // equal 1.
            if (resultSize <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    "resultSize",
                    resultSize,
                    "Result size must be a power of 2");
            }

            // Find the right opcode.
            // Since the loop guarantees i is in the range [0, _converterOpCodes.Length - 1],
            // the array index is correct.
            for (var i = 0; i < _converterOpCodes.Length; i++)
            {
                // found the power of 2 that correlates to the byte size
                if (resultSize >> i == 1)
                {
                    // resultSize >> i is 1 exactly when i is the highest set bit: 1 maps to
                    // conv.i1 at i = 0, 2 to conv.i2 at i = 1, 4 to conv.i4 at i = 2 and 8 to
                    // conv.i8 at i = 3. Sizes of 16 or more match no index and reach the final
                    // throw.
                    il.Emit(_converterOpCodes[i]);
                    return;
                }
            }

            // the math has failed us
            throw new ArgumentOutOfRangeException("resultSize", resultSize, "Invalid result size");
        }
	}
}
