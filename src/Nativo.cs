/*
 * Calls into user32: the DPI awareness switch at start, tried and ignored where it is missing,
 * and the clipboard sequence number that tells the clipboard poll when something new was copied.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalnoRel
{
    internal static class Nativo
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        public static extern uint GetClipboardSequenceNumber();

        public static void TentarDpi()
        {
            try { SetProcessDPIAware(); }
            catch { }
        }
    }
}
