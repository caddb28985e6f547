/*
 * Keeps a module's registers in named groups, each with one dirty bit that its registers set
 * when they change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Agilent.ModularInstruments.Core.Utility;

namespace Agilent.ModularInstruments.Core.Register
{
    /// <summary>
    /// Subclasses fill it through AddGroup; lookups then read the groups but never change them.
    /// </summary>
    public abstract class RegManager : IRegManager
    {
        /// <summary>
        /// Keeps the groups in the order they were first added, which ListGroups and both
        /// FindRegister searches follow.
        /// </summary>
        private readonly List<string> mGroupNames = new List<string>();
        private readonly Dictionary<string, IRegister[]> mGroups = new Dictionary<string, IRegister[]>();
        private readonly Dictionary<string, IDirtyBit> mDirtyBits = new Dictionary<string, IDirtyBit>();

        protected void AddGroup(string groupName, IRegister[] registers)
        {
            // Adding a group name again replaces its registers but keeps its place in the order
            // and adds no second name.
            if (!mGroups.ContainsKey(groupName))
                mGroupNames.Add(groupName);
            mGroups[groupName] = registers;
            // A group name keeps one dirty bit, so replaced and new registers of that group share
            // it.
            IDirtyBit dirtyBit = GetGroupDirtyBit(groupName);
            foreach (IRegister reg in registers)
            {
                // Empty slots in the array are skipped.
                if (reg != null)
                    reg.GroupDirtyBit = dirtyBit;
            }
        }

        protected IDirtyBit GetGroupDirtyBit(string groupName)
        {
            IDirtyBit dirtyBit;
            if (!mDirtyBits.TryGetValue(groupName, out dirtyBit))
            {
                dirtyBit = new DirtyBit();
                mDirtyBits[groupName] = dirtyBit;
            }
            return dirtyBit;
        }

        public IEnumerable<string> ListGroups()
        {
            // Callers cannot change the list through this view, but it shows groups added later.
            return mGroupNames.AsReadOnly();
        }

        public IEnumerable GetGroup(string groupName)
        {
            IRegister[] registers;
            return mGroups.TryGetValue(groupName, out registers) ? registers : null;
        }

        /// <summary>
        /// The register of that name in the group, or in any group for "*"; null if none.
        /// </summary>
        public IRegister FindRegister(string groupName, string name)
        {
            // "*" searches every group in order and returns the first match.
            if (groupName == "*")
            {
                foreach (string group in mGroupNames)
                {
                    IRegister reg = FindRegister(group, name);
                    if (reg != null)
                        return reg;
                }
                return null;
            }
            IRegister[] registers;
            if (!mGroups.TryGetValue(groupName, out registers))
                return null;
            // Matches NameBase ignoring case; the first such register in the array wins.
            return Array.Find(registers, r => r != null && string.Equals(r.NameBase, name, StringComparison.OrdinalIgnoreCase));
        }

        public IRegister FindRegister(int address)
        {
            foreach (string groupName in mGroupNames)
            {
                // Every name in mGroupNames has an entry in mGroups, so this lookup does not fail.
                IRegister reg = Array.Find(mGroups[groupName], r => r != null && r.Offset == address);
                if (reg != null)
                    return reg;
            }
            return null;
        }
    }
}
