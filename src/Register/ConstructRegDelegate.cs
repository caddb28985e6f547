/*
 * Signature for factories that build an IRegister from a name, a RegDef, a driver, a base address
 * and extra arguments.
 */
namespace Agilent.ModularInstruments.Core.Register
{
    public delegate IRegister ConstructRegDelegate(string name, RegDef regDef, IRegDriver driver, int baseAddr, object[] args);
}
