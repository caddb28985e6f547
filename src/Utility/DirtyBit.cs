/*
 * Holds a single read-write change flag for IDirtyBit. It starts clear unless a value is passed to
 * the constructor, and nothing here sets or clears it, so callers must do both.
 */
namespace Agilent.ModularInstruments.Core.Utility
{
    /// <summary>
    /// Partial implementation of the IDirtyBit interface.
    /// </summary>
    public class DirtyBit : IDirtyBit
    {
        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DirtyBit()
        {
            this.IsDirty = false;
        }

        /// <summary>
        /// Overloaded constructor for external setting of the IsDirty flag.
        /// </summary>
        public DirtyBit(bool isDirty)
        {
            this.IsDirty = isDirty;
        }

        #endregion //  Constructors

        #region IDirtyBit (Public Properties)

        /// <summary>
        /// IsDirty status.
        /// </summary>
        public bool IsDirty { get; set; }

        #endregion //  IDirtyBit
    }
}
