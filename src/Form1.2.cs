/*
 * Keeps one process-wide flag for whether timeline capture is on, and tells subscribers through a
 * static event only when that flag actually changes. Icon requests read the flag to choose between
 * two embedded .ico resources, building a new Icon from the assembly on each call. Both loaders
 * return null rather than throwing, so callers of GetCurrentIcon must handle null.
 */
using System;
using System.Windows.Forms;

namespace FirstInfoView
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Structs default to sequential layout, so the field order Left, Top, Right, Bottom is the
        /// memory order that native code reads; reordering the fields changes the values it sees.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
