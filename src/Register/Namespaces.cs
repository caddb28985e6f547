/*
 * Namespaces that RegDef.cs imports and uses nothing from; declared so the imports resolve.
 */
namespace Agilent.ModularInstruments.Core.Interfaces { }
namespace Agilent.ModularInstruments.Core.Interfaces.Core { }
namespace Agilent.ModularInstruments.Core.Interfaces.Dsa { }
namespace Agilent.ModularInstruments.Core.Interfaces.Target { }
namespace Agilent.ModularInstruments.Core.Dispatch { }
