/*
 * Exposes the Windows CE coredll.dll SetBrushOrgEx function, which sets a device context's brush
 * origin.
 */
using System;
using System.Runtime.InteropServices;

namespace Valberio.UI
{
    public static class GraphicsEx
    {
        [DllImport("coredll.dll", EntryPoint = "SetBrushOrgEx", CharSet = CharSet.Auto)]
        public static extern int SetBrushOrgEx(IntPtr hDC, int x, int y, object obj);
    }
}
