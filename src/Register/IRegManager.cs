using System.Collections;
using System.Collections.Generic;

namespace Agilent.ModularInstruments.Core.Register
{
    public interface IRegManager
    {
        IEnumerable<string> ListGroups();

        /// <summary>
        /// The group's registers, or null for an unknown group; slots may be null.
        /// </summary>
        IEnumerable GetGroup(string groupName);

        /// <summary>
        /// The register of the group whose NameBase is name, or null.
        /// </summary>
        IRegister FindRegister(string groupName, string name);

        /// <summary>
        /// The first register at this offset in any group, or null.
        /// </summary>
        IRegister FindRegister(int address);
    }
}
