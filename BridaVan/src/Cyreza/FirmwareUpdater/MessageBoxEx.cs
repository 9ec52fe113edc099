using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Cyreza.FirmwareUpdater
{
    /// <summary>
    /// Shows the system's native message box owned by a window (user32 MessageBox), so the box is
    /// modal to that window. Where user32's MessageBox is not there (as under Mono), the call throws
    /// DllNotFoundException and callers fall back to <see cref="MessageBox"/>.
    /// </summary>
    internal static class MessageBoxEx
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

        public static DialogResult Show(IWin32Window owner, string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return Show(owner, text, caption, buttons, icon, MessageBoxDefaultButton.Button1, 0);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton,
            MessageBoxOptions options)
        {
            // The Windows Forms enums hold the native MB_* flag values, and the native result
            // (IDOK, IDCANCEL, ...) has the DialogResult values.
            uint type = (uint)buttons | (uint)icon | (uint)defaultButton | (uint)options;
            IntPtr hWnd = owner != null ? owner.Handle : IntPtr.Zero;

            try
            {
                return (DialogResult)MessageBox(hWnd, text, caption, type);
            }
            catch (EntryPointNotFoundException ex)
            {
                // Mono maps user32.dll onto a support library of its own that has no MessageBox:
                // the native message box is missing all the same.
                throw new DllNotFoundException(ex.Message, ex);
            }
        }
    }
}
