/*
 * Builds a module's register arrays and their bit fields from definition tables. Registers are
 * named "<module>_<EnumName>" and fields "<register>:<BFEnumName>"; command registers get
 * command fields.
 */
using System;
using Agilent.ModularInstruments.Core.Module;

namespace Agilent.ModularInstruments.Core.Register
{
    public class RegFactory
    {
        private readonly ICoreModule mModule;
        private readonly ConstructRegDelegate mConstructReg;

        public RegFactory(ICoreModule module, ConstructRegDelegate constructReg)
        {
            mModule = module;
            mConstructReg = constructReg;
        }

        /// <summary>
        /// "module_EnumName" for the enum member at enumIndex, with kind before the member's name
        /// when withKind is set.
        /// </summary>
        public static string NameCreator(Type enumType, int enumIndex, string module, string kind, bool withKind)
        {
            string name = Enum.GetName(enumType, enumIndex) ?? enumIndex.ToString();
            return module + "_" + (withKind ? kind : string.Empty) + name;
        }

        /// <summary>
        /// One register per definition, in the slot of its enum value; the array has a slot for
        /// every value of regEnum.
        /// </summary>
        public IRegister[] CreateRegArray(RegDef[] regDefs, Type regEnum, IRegDriver driver, string moduleName)
        {
            int length = 0;
            foreach (object value in Enum.GetValues(regEnum))
                length = Math.Max(length, Convert.ToInt32(value) + 1);
            IRegister[] regs = new IRegister[length];
            foreach (RegDef def in regDefs)
            {
                regs[def.nameEnum] = mConstructReg(NameCreator(regEnum, def.nameEnum, moduleName, "Reg", false), def, driver, 0, null);
            }
            return regs;
        }

        public void CreateBitFields(BitFieldDef[] bfDefs, IRegister[] regs, string moduleName)
        {
            CreateBitFields(bfDefs, regs, moduleName, string.Empty);
        }

        public void CreateBitFields(BitFieldDef[] bfDefs, IRegister[] regs, string moduleName, string prefix)
        {
            foreach (BitFieldDef def in bfDefs)
            {
                AddField((RegBase)regs[def.regEnum], def, prefix);
            }
        }

        public void CreateBitFields(BitFieldDefBase[] bfDefs, Reg32 reg, string moduleName)
        {
            foreach (BitFieldDefBase def in bfDefs)
            {
                AddField(reg, def, string.Empty);
            }
        }

        private static void AddField(RegBase reg, BitFieldDefBase def, string prefix)
        {
            string name = prefix + reg.Name + ":" + Enum.GetName(reg.BFType, def.nameEnum);
            bool command = (reg.RegType & (RegType.command | RegType.Command)) != 0;
            IBitField field;
            if (reg.SizeInBytes == 8)
                field = command ? new CommandField64(name, def.startBit, def.width, reg) : new RegField64(name, def.startBit, def.width, reg);
            else
                field = command ? new CommandField32(name, def.startBit, def.width, reg) : new RegField32(name, def.startBit, def.width, reg);
            reg.AddField(field);
        }
    }
}
