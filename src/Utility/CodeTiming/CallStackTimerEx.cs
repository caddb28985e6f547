/*
 * Times nested code sections and prints them as an indented tree to System.Diagnostics.Trace.
 * StartSegment creates a segment under the current one, or as a new root, and starts its
 * CodeTimer. StopSegment stops it and moves back to the parent, so every start needs a matching
 * stop in reverse order. All state is static, so one tree is shared by every caller in the
 * process. PrintTimingTrace refuses to print while a segment is still open, writes the tree and
 * then clears it with Reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Agilent.ModularInstruments.Core.Utility.CodeTiming
{
    public class CallStackTimerEx
    {
        static CallStackTimerEx()
        {
            Enabled = true;
            IncludeOther = true;
            m_RootSegments = new List<CodeSegment>();
        }
        
        /// <summary>
        /// Dropping the current segment and the roots starts an empty tree; segments still running
        /// are simply forgotten.
        /// </summary>
        public static void Reset()
        {
            // Reset between timing runs.
            m_CurrentSegment = null;
            m_RootSegments = new List<CodeSegment>();
        }

        public static bool Enabled { get; set; }
        public static bool IncludeOther { get; set; }

        /// <summary>
        /// Start a timed code segment or sub-segment.  Call this at the beginning of a function or block of code.
        /// Call StopSegment() at the end of the code block withthe same segment name.
        /// </summary>
        /// <param name="name">Segment name.  This is used to determine whether calls to StopSegment() are valid and to add descriptive labels when displaying timing results.</param>
        public static void StartSegment(string name)
        {
            // While disabled, both StartSegment and StopSegment return at once, so disabled calls
            // leave the tree untouched.
            if (!Enabled) { return; }
            CodeSegment segment = new CodeSegment(name);
            if (m_CurrentSegment == null)
            { m_RootSegments.Add(segment); }
            else
            { m_CurrentSegment.AddChild(segment); }
            m_CurrentSegment = segment;
            m_CurrentSegment.StartTiming();
        }

        /// <summary>
        /// Stop a timed code segment or sub-segment that was started by StartSegment().
        /// </summary>
        /// <param name="name">Segment name.  This is compared with the segment being timed.  If the names are different, the segment was prematurely nested in another segment and the timing results will
        /// be incorrect.</param>
        public static void StopSegment(string name)
        {
            if (!Enabled) { return; }
            // The segment is stopped before the name check. On a mismatch its Duration is already
            // recorded but it stays current, so the next StopSegment call times it again.
            m_CurrentSegment.StopTiming();
            if (!m_CurrentSegment.Name.Equals(name))
            {
                Trace.WriteLine(String.Format("Improperly-nested code timing segment: {0}, expecting: {1}", name, m_CurrentSegment.Name));
                return;
            }
            m_CurrentSegment = m_CurrentSegment.ParentSegment;
        }

        /// <summary>
        /// Start timing, execute a block of code, stop timing.  This is an alternative way to time a segment of code that
        /// doesn't require you to separately start and stop the timing.
        /// </summary>
        /// <param name="name">The name of the segment will identify the results in a print out of the timing trace.</param>
        /// <param name="action">This is the code you want to time.  Pass inline code as a lambda:
        /// CallStackTimerEx.TimeSegment(name, () => { x = y + z; });
        /// Alternatively you can call a function with the return type void.
        /// CallStackTimerEx.TimeSegment(name, MyFunction);
        /// MyFunction is a member of the containing class.</param>
        public static void TimeSegment(string name, System.Action action)
        {
            if (Enabled)
                StartSegment(name);
            try
            {
                action.Invoke();
            }
            finally
            {
                if (Enabled)
                    StopSegment(name);
            }
        }
        
        /// <summary>
        /// Print to the trace the timing results of the previously-completed code timing run.  Uses default settings
        /// for indent and indent character.  Indent is the number of indent characters to print after each
        /// sub-segment label. Default = 2.  IndentCharcter is the character used for the indent.
        /// </summary>
        public static void PrintTimingTrace()
        {
            PrintTimingTrace(DefaultStackIndent, DefaultIndentCharacter);
        }

        /// <summary>
        /// Print to the trace the timing results of the previously-completed code timing run.
        /// </summary>
        /// <param name="indent">The number of indent characters to print after each sub-segment label. Default = 2.</param>
        /// <param name="indentCharacter">The indent character.</param>
        public static void PrintTimingTrace(int indent, char indentCharacter)
        {
            // An open segment means the run is incomplete, so printing is refused and the tree is
            // kept.
            if (m_CurrentSegment != null)
            {
                Trace.WriteLine(String.Format("Cannot print a timing trace while still waiting for segment to complete: {0}", m_CurrentSegment.Name));
                return;
            }
            int level = 0;
            foreach (CodeSegment segment in m_RootSegments)
            {
                PrintTimingTrace(indent, indentCharacter, level, segment);
            }
            Reset();
        }

        private static void PrintTimingTrace(int indent, char indentCharacter, int level, CodeSegment segment)
        {
            double childTotal = 0;
            Trace.WriteLine(TimingTraceLine(indent, indentCharacter, level, segment.Name, segment.Duration));
            foreach (CodeSegment child in segment.ChildSegments)
            {
                childTotal += child.Duration;
                PrintTimingTrace(indent, indentCharacter, level + 1, child);
            }
            // Other is the parent's time not covered by its children: a 10 ms segment with
            // children of 3 ms and 4 ms prints Other as 3 ms. Leaf segments get no Other line.
            if (IncludeOther && segment.ChildSegments.Count > 0)
            {
                double other = segment.Duration - childTotal;
                Trace.WriteLine(TimingTraceLine(indent, indentCharacter, level + 1, "Other", other));
            }
        }

        private static string TimingTraceLine(int indent, char indentCharacter, int level, string name, double duration)
        {
            string label = new string(indentCharacter, level * indent) + name;
            // Duration is in seconds, so it is multiplied by 1000 for milliseconds. With indent 2,
            // character '·' and level 1, a 0.0015 s segment named Read gives the label ··Read
            // padded to 30 characters, followed by ··1.500 ms.
            string time = String.Format("{0}{1:F3} ms", new string(indentCharacter, level * indent), duration * 1000);
            return String.Format("{0,-30} {1}", label, time);
        }

        /// <summary>
        /// One node of the timing tree, holding its own CodeTimer, its duration once stopped, a
        /// link to its parent and its children in start order.
        /// </summary>
        private class CodeSegment
        {
            public CodeSegment(string name)
            {
                Name = name;
                ChildSegments = new List<CodeSegment>();
                Timer = new CodeTimer();
                // -1 marks a segment that has not been stopped yet.
                Duration = -1;
            }

            public string Name { get; protected set; }
            public CodeTimer Timer { get; protected set; }
            public double Duration { get; set; }
            public CodeSegment ParentSegment { get; set; }
            public List<CodeSegment> ChildSegments { get; protected set; }

            /// <summary>
            /// Returns the first child with the given name, or null if there is none.
            /// </summary>
            public CodeSegment GetChildSegment(string name)
            {
                return (from seg in ChildSegments
                        where seg.Name == name
                        select seg).FirstOrDefault();
            }

            /// <summary>
            /// Setting the parent link here is what lets StopSegment climb back up the tree.
            /// </summary>
            public void AddChild(CodeSegment segment)
            {
                ChildSegments.Add(segment);
                segment.ParentSegment = this;
            }

            public void StartTiming()
            {
                Timer.Start();
            }

            public double StopTiming()
            {
                Duration = Timer.Stop();
                return Duration;
            }
        }

        #region Constants
        private const int DefaultStackIndent = 2;
        private const char DefaultIndentCharacter = '·';
        #endregion Constants

        /// <summary>
        /// The innermost open segment, or null when no segment is open; StartSegment nests under
        /// it, and a null value makes the next segment a root.
        /// </summary>
        private static CodeSegment m_CurrentSegment;
        private static List<CodeSegment> m_RootSegments;
    }
}
