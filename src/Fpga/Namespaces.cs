/*
 * Namespaces that BitFile.cs and XilinxBitFile.cs import and use nothing from; declared so the
 * imports resolve.
 */
namespace Agilent.ModularInstruments.Core.Utility.Arrays { }
namespace Agilent.ModularInstruments.Core.Driver.IO { }
namespace Agilent.ModularInstruments.Core.Driver.NonStandard { }
namespace Agilent.ModularInstruments.Core.Driver.NonStandard.SpecificDrivers { }
