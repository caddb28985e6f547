// Stand-in for the outside trigger-interface library Agilent.ModularInstruments.Trigger: the
// trigger vocabulary and the trigger interfaces that the project's trigger classes implement.
using System;
using Agilent.ModularInstruments.Utility;

namespace Agilent.ModularInstruments.Trigger
{
    /// <summary>
    /// Logical trigger lines. Trig1/Trig2 are the analog Trigger1/Trigger2 lines, and each
    /// card-to-card trigger runs on a line of its own from Trigger3 on.
    /// </summary>
    public enum LogicalTrigger
    {
        [Description("Trigger1")] Trigger1 = 1,
        [Description("Trigger2")] Trigger2 = 2,
        [Description("Trigger3")] Trigger3 = 3,
        [Description("Trigger4")] Trigger4 = 4,
        [Description("Trigger5")] Trigger5 = 5,
        [Description("Trigger6")] Trigger6 = 6,
        [Description("Trigger7")] Trigger7 = 7,
        [Description("Trigger1")] Trig1 = Trigger1,
        [Description("Trigger2")] Trig2 = Trigger2,
        [Description("CardToCardTrigger1")] CardToCardTrigger1 = Trigger3,
        [Description("CardToCardTrigger2")] CardToCardTrigger2 = Trigger4,
        [Description("CardToCardTrigger3")] CardToCardTrigger3 = Trigger5,
        [Description("CardToCardTrigger4")] CardToCardTrigger4 = Trigger6,
        [Description("CardToCardTrigger5")] CardToCardTrigger5 = Trigger7
    }

    /// <summary>
    /// What drives a trigger output; Off (0) is the default and means disabled.
    /// </summary>
    public enum TriggerSource
    {
        Off = 0,
        Immediate,
        Bus,
        Software,
        Software1,
        Software2,
        Hardware1,
        Hardware2,
        Hardware3,
        Hardware4,
        CardToCard0,
        CardToCard1,
        CardToCard2,
        CardToCard3
    }

    /// <summary>
    /// Module events; 0 stands for all of them.
    /// </summary>
    public enum ModuleEvent
    {
        Trig1 = 1,
        Trig2,
        Trig3,
        Trig4,
        Timer,
        Timer2,
        Timer3,
        Timer4,
        UserEvent
    }

    /// <summary>
    /// PXI backplane trigger lines; the value is the line number.
    /// </summary>
    public enum PxiTrigger
    {
        [Description("PXI_TRIG0")] PxiTrigger0 = 0,
        [Description("PXI_TRIG1")] PxiTrigger1,
        [Description("PXI_TRIG2")] PxiTrigger2,
        [Description("PXI_TRIG3")] PxiTrigger3,
        [Description("PXI_TRIG4")] PxiTrigger4,
        [Description("PXI_TRIG5")] PxiTrigger5,
        [Description("PXI_TRIG6")] PxiTrigger6,
        [Description("PXI_TRIG7")] PxiTrigger7
    }

    public enum TriggerMode
    {
        Edge = 0,
        Level = 1
    }

    public enum TriggerDirection
    {
        Input = 0,
        Output = 1
    }

    public enum TriggerPolarity
    {
        RisingEdge = 0,
        FallingEdge = 1
    }

    public enum TriggerTermination
    {
        OpenCircuit = 0,
        Termination50Ohm = 1,
        TerminationOff = 2
    }

    public enum TriggerTimeoutMode
    {
        Ignore = 0
    }

    public interface ICoreTrigger
    {
        string Name { get; }
        string User { get; set; }
        string TriggerType { get; }
        LogicalTrigger TriggerId { get; }
        double Duration { get; set; }
        double[] DurationLimits { get; }
        double Threshold { get; set; }
        double[] ThresholdLimits { get; }
        bool Invert { get; set; }
        bool Enabled { get; set; }
        bool OutputDriveEnabled { get; set; }
        TriggerMode Mode { get; set; }
        TriggerDirection Direction { get; set; }
        TriggerPolarity Polarity { get; set; }
        TriggerTermination InputTermination { get; set; }
        PxiTrigger PxiTriggerSelect { get; set; }
        TriggerSource OutputPortSource { get; set; }
        TriggerSource[] SupportedOutputPortSource { get; }
        TriggerTimeoutMode TimeoutMode { get; set; }
        int Timeout { get; set; }

        void GenerateTrigger();
    }

    /// <summary>
    /// Marks a trigger that can drive a line.
    /// </summary>
    public interface IOutputTrigger
    {
    }

    /// <summary>
    /// Marks a trigger that can take a line in.
    /// </summary>
    public interface IInputTrigger
    {
    }
}
