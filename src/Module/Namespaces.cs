/*
 * A namespace that CommonCarrierReg.cs and CommonCoreTrigger.cs import and use nothing from;
 * declared so the imports resolve.
 */
namespace Agilent.ModularInstruments.Core.Utility.Header { }
