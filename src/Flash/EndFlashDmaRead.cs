/*
 * Argument-less, void delegate type for the end of a flash DMA read.
 */
namespace Agilent.ModularInstruments.Core.Flash
{
	public delegate void EndFlashDmaRead();
}
