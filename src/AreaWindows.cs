/*
 * The technician's own clipboard, as the session uses it: text, and lists of file paths.
 * Runs on the form thread, as the clipboard requires.
 */
using System.Collections.Specialized;
using System.Windows.Forms;

namespace ZalnoRel
{
    internal static class AreaWindows
    {
        public static void PorTexto(string texto) { Clipboard.SetText(texto); }
        public static void PorArquivos(StringCollection arquivos) { Clipboard.SetFileDropList(arquivos); }
        public static bool TemTexto() { return Clipboard.ContainsText(); }
        public static string Texto() { return Clipboard.GetText(); }
        public static bool TemArquivos() { return Clipboard.ContainsFileDropList(); }
        public static StringCollection Arquivos() { return Clipboard.GetFileDropList(); }
    }
}
