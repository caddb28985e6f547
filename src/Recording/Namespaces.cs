/*
 * A namespace that RecordingDriver.cs and RecordingSlaveDriver.cs import and use nothing from;
 * declared so the imports resolve.
 */
namespace Agilent.ModularInstruments.Interfaces.Core { }
