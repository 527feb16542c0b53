using System;

namespace IPAddressControlLib
{
    #region Delegates

    /// <summary>
    /// FieldChanged event handler delegate
    /// </summary>
    public delegate void FieldChangedHandler(int field, string text);

    internal delegate void TextChangedHandler(int fieldId, string newText);

    /// <summary>
    /// Returns whether the field with fieldId gave focus to a neighbour in the given direction,
    /// with the given text selection.
    /// </summary>
    internal delegate bool CedeFocusHandler(int fieldId, Direction direction, Selection selection);

    #endregion

    #region Internal Type Declarations
    // Structure param for defining the size/layout of the control
    internal struct WINDOWPOS {
        public IntPtr hwnd;
        public IntPtr hwndInsertAfter;
        public int x;
        public int y;
        public int cx;
        public int cy;
        public uint flags;
    }        
    
    #endregion // Internal Type Declarations
}
