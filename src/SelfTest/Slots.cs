using System;
using System.Linq;
using System.Collections.Generic;

namespace Agilent.ModularInstruments.Core.SelfTest
{
    /// <summary>
    /// Represents the physical chassis slots. 
    /// </summary>
    public class Slots
    {
        private const int INVALID_SLOT = -1;
        private readonly IEnumerable<int> mSlots;
        /// <summary>
        /// Chassis Slot
        /// </summary>
        /// <param name="slots">Slots</param>
        public Slots(IEnumerable<int> slots)
        {
            // The sequence is held as given, not copied, so later changes to a backing collection
            // show up in indexing and ToString.
            mSlots = slots;
        }
        /// <summary>
        /// Allows the caller to access the slot ID at index as if it were an array access. If an invalid index is specified -1 is returned. 
        /// </summary>
        public int this[int index]
        {
            get
            {
                // Count and ElementAt re-enumerate the sequence on each access, so a lazy query is
                // evaluated again every time and its result can change between calls.
                if (mSlots != null && index >= 0 && index < mSlots.Count())
                    return mSlots.ElementAt(index);
                else
                    return INVALID_SLOT;
            }
        }

        /// <summary>
        /// Returns a formatted string containing the element representation.
        /// </summary>
        public override string ToString()
        {
            string representationString = "[";
            if (mSlots != null)
            {
                foreach (int item in mSlots)
                {
                    representationString += (item + ",");

                }
                // Removes the trailing comma after the last item; an empty sequence gives "[]",
                // and three slots 1, 2, 5 give "[1,2,5]".
                representationString = representationString.TrimEnd(',');
            }

            representationString += "]";
            return representationString;
        }
    }
}
