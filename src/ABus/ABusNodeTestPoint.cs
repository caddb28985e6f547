/*
 * Turns text definitions of A-Bus node tests into objects, checks a measured value against
 * inclusive limits, and builds a message when a value falls outside them. CreateTestPoints reads a
 * stream one line at a time and passes each remaining line to the string constructor. A line holds
 * a name, units, an expected value, a minimum and a maximum. An information flag and a custom
 * appendix may follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Agilent.ModularInstruments.Core.ABus
{
    /// <summary>
    /// This class is used when testing ABus hardware nodes to pass/fail a test.
    /// </summary>
    public class ABusNodeTestPoint
    {
        public ABusNodeTestPoint(string configuration)
        {
            char[] delimiters = { ',', ';' };
            // Both ',' and ';' split fields, so no field can contain either one; "Vcc; V, 3.3,
            // 3.1, 3.5" gives five fields.
            string[] fields = configuration.Split(delimiters);
            if (fields.Length < 5)
	        {
                throw new COMException(string.Format("ABusNodeTestPoint configuration must contain at least 5 fields. {0}", configuration), -2147205118);
	        }

            ABusNodeName = fields[0].Trim();
            Units = fields[1].Trim();
            try
            {
                ExpectedValue = Double.Parse(fields[2].Trim());
                Minimum = Double.Parse(fields[3].Trim());
                Maximum = Double.Parse(fields[4].Trim());
                // A sixth field must parse as a Boolean such as "true" or "False"; any other text
                // lands in the catch below along with the numeric parse failures.
                IsInformation = fields.Length >= 6 ? Boolean.Parse(fields[5].Trim()) : false;
            }
            catch (Exception e)
            {
                throw new COMException(string.Format("The expected, min, and max values of configuration ({0}) must be numeric. {1}", configuration, e.Message), -2147205118);
            }
            // Only the seventh field is read as the appendix; any fields after it are ignored.
            if (fields.Length >= 7)
            {
                CustomErrorAppendix = fields[6].Trim();
            }
        }

        /// <summary>
        /// Minimum and Maximum start at 0 here, so IsWithinLimits passes only x == 0 until the
        /// limits are set.
        /// </summary>
        public ABusNodeTestPoint(string node, string units)
        {
            ABusNodeName = node;
            Units = units;
        }

        public string ABusNodeName { get; private set; }
        public string Units { get; private set; }
        public Boolean IsInformation { get; set; }
        public Double ExpectedValue { get; set; }
        public Double Minimum { get; set; }
        public Double Maximum { get; set; }
        public Boolean IsWithinLimits(Double x)
        {
            // Both bounds are inclusive, and a NaN reading always fails because every comparison
            // with NaN is false.
            return Minimum <= x && x <= Maximum;
        }
        public String CustomErrorAppendix { get; set; }
        public String OutOfLimitErrorMessage(string module, Int32 slot, Double x)
        {
            StringBuilder result = new StringBuilder("Module ");
            // Numbers print with one to three decimals: 3.14159 shows as "3.142" and 2 as "2.0".
            result.Append(module)
                  .Append(" in slot ")
                  .Append(slot)
                  .Append(IsInformation ? ":  INFO  The hardware node " : ":  The hardware node ")
                  .Append(ABusNodeName)
                  .Append(" measured ")
                  .Append(String.Format("{0:0.0##}", x))
                  .Append(" ")
                  .Append(Units)
                  .Append(IsInformation ? " which is out of the recommended limits " : " which is out of the limits ")
                  .Append(String.Format("[{0:0.0##},{1:0.0##} {2}]", Minimum, Maximum, Units))
                  .AppendLine();
            if (!string.IsNullOrEmpty(CustomErrorAppendix))
            {
                // The appendix is used as a format string, with {0} as the module and {1} as the
                // slot: "Check slot {1}" with slot 3 becomes "Check slot 3".
                result.AppendLine(String.Format(CustomErrorAppendix, module, slot));
            }
            return result.ToString();
        }

        /// <summary>
        /// Deserializer function for an enumerable of NodeTestPoints
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static IEnumerable<ABusNodeTestPoint> CreateTestPoints(Stream input)
        {
            try
            {
                List<ABusNodeTestPoint> testPoints = new List<ABusNodeTestPoint>();
                StreamReader reader = new StreamReader(input);
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine().Trim();
                    // Blank lines and lines starting with "//" or "#" are skipped as comments.
                    if (string.IsNullOrEmpty(line) || line.StartsWith("//") || line.StartsWith("#"))
                    {
                        continue;
                    }

                    ABusNodeTestPoint testPoint = new ABusNodeTestPoint(line);
                    testPoints.Add(testPoint);
                }
                return testPoints;
            }
            catch (Exception ex)
            {
                // Only the message text of the inner error is kept here.
                throw new COMException(string.Format("Error creating ABusTestPoint list. {0}", ex.Message));
            }
        }
    }
}
