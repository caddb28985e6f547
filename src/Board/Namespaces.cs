/*
 * A namespace that BoardPlugIn.cs imports and uses nothing from; declared so the import resolves.
 */
namespace Agilent.ModularInstruments.Core.IO { }
