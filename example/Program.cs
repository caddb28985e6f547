// Runs the library's simulated module (M0001A) on a simulated VISA session and prints what the
// module reports. Everything printed is computed by the library from the simulated hardware.
using System;
using System.Collections.Generic;
using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Trigger;

/// <summary>
/// Each query below runs after Initialize, on the module built from this session and these options.
/// </summary>
class Program
{
    static void Main()
    {
        // The session gets the mock module's device ID, cast to short, so the simulated hardware
        // answers as that model.
        var session = new MockSession((short)ModuleNameDeviceID.M0001A_MockModule, 3);
        // The value gives a model number, then '|', then the serial number paired with it.
        var options = new Dictionary<string, string> { { "SimulatedSerialNumbers", "M0001A|MY00012345" } };
        var module = new MockModule(session, options);
        module.Initialize();

        Console.WriteLine("Model:            {0}", module.ModelNumber);
        Console.WriteLine("Serial number:    {0}", module.SerialNumber);
        Console.WriteLine("Options:          {0}", module.Options == string.Empty ? "(none)" : module.Options);
        Console.WriteLine("Firmware:         {0}", module.FirmwareRevision);
        Console.WriteLine("Carrier FPGA:     {0}", module.GetFpgaVersion(0));
        Console.WriteLine("Board serial:     {0}", module.GetBoardSerialNumber(0));
        Console.WriteLine("Board version:    {0}", module.GetBoardVersion(0));
        Console.WriteLine("Board notes:      {0}", module.GetBoardNotes(0));
        Console.WriteLine("Register groups:  {0}", module.GetRegisterGroups());
        Console.WriteLine("VersionSlot:      0x{0:X8}", module.ReadRegisterByName("Common", "VersionSlot"));

        // Each event is enabled in the mask before it is generated, and each wait is given 2000.
        module.SetEventMaskEnabled(ModuleEvent.UserEvent, true);
        module.GenerateEvent(ModuleEvent.UserEvent, 0);
        Console.WriteLine("User event:       {0}", module.WaitForEvent(ModuleEvent.UserEvent, 2000) ? "received" : "timed out");
        module.SetEventMaskEnabled(ModuleEvent.Timer, true);
        // The timer's argument is in seconds: 0.05 is the 50 ms the label prints.
        module.GenerateEvent(ModuleEvent.Timer, 0.05);
        Console.WriteLine("Timer (50 ms):    {0}", module.WaitForEvent(ModuleEvent.Timer, 2000) ? "expired" : "timed out");

        // The variables code and message are reused below as ErrorQuery's outputs.
        module.SelfTest(out int code, out string message);
        Console.WriteLine("Self test:        {0} {1}", code, message);
        Console.WriteLine("Self-test log:");
        Console.WriteLine(module.SelfTestLog);

        try
        {
            // This is the same call as above with 500 in place of 0.05. The exception is swallowed
            // so that the error is reported through ErrorQuery instead.
            module.GenerateEvent(ModuleEvent.Timer, 500);
        }
        catch (Exception)
        {
            // The rejected delay is queued in the module's error log.
        }
        // This reports the error queued by the rejected timer delay above.
        module.ErrorQuery(out code, out message);
        Console.WriteLine("Error query:      {0} {1}", code, message);
        module.Close();
    }
}
