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
