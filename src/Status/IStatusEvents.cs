/*
 * Sets, queries and resets status event bits given as enum values.
 */
using System;

namespace Agilent.ModularInstruments.Core
{
    public interface IStatusEvents
    {
        void Reset();

        void SetStatusEvent(Enum Bits);

        bool GetStatusEventState(Enum Bits);
    }
}
