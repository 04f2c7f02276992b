/*
 * Declares a managed copy of the Win32 WINDOWPOS structure, whose field order and widths must
 * match the native layout.
 */
namespace FenvoLia.App
{
    public partial class MainWindow
    {
        private struct WINDOWPOS
        {
            public nint hwnd;
            public nint hwndInsertAfter;
            public int x;
            public int y;
            public int cx;
            public int cy;
            public uint flags;
        }
    }
}
