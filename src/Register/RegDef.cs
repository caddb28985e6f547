/*
 * Bundles one register's lookup data into a value type: an integer register identifier, its
 * offset, an optional bit-field layout type and an access mode that is either given or defaults to
 * read-write.
 */
namespace Agilent.ModularInstruments.Core.Register
{
	using System;

	using Agilent.ModularInstruments.Core.Interfaces;
	using Agilent.ModularInstruments.Core.Interfaces.Core;
	using Agilent.ModularInstruments.Core.Interfaces.Dsa;
	using Agilent.ModularInstruments.Core.Interfaces.Target;

	using Agilent.ModularInstruments.Core.Dispatch;

	/// <summary>
	/// Full register definition structure.
	/// </summary>
	public struct RegDef
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="RegDef" /> struct.
		/// </summary>
		/// <param name="nameEnum">Register name.</param>
		/// <param name="BARoffset">BAR offset.</param>
		/// <param name="bfEnumType">Bit field type.</param>
		public RegDef(int nameEnum, int BARoffset, Type bfEnumType)
		{
			this.nameEnum = nameEnum;
			this.BARoffset = BARoffset;
			this.BFenum = bfEnumType;

         		          			// The three-argument constructor always yields read-write
         		          			// access, so registers with any other access mode must use the
         		          			// four-argument overload.
         		          			this.RegType = RegType.RW; // By default, all the registers are RW.

		}

		/// <summary>
		/// The access mode comes from the caller; as a struct constructor it must assign every
		/// field.
		/// </summary>
		public RegDef(int nameEnum, int BARoffset, Type bfEnumType, RegType eRegType)
		{
			this.nameEnum = nameEnum;
			this.BARoffset = BARoffset;
			this.BFenum = bfEnumType;
			this.RegType = eRegType;
		}

		/// <summary>
		/// Register name.
		/// </summary>
		public int nameEnum;

		/// <summary>
		/// BAR offset.
		/// </summary>
		public int BARoffset;

		/// <summary>
		/// Bit field type. Null if it has no bit field.
		/// </summary>
		public Type BFenum;

		/// <summary>
		/// A default-constructed RegDef leaves this at the enum's zero value, which need not be RW.
		/// </summary>
		public RegType RegType;
	}
}
