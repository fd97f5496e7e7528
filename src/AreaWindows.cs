/*
 * The technician's own clipboard, as the session uses it: text, and lists of file paths. Runs on
 * the form thread, as the clipboard requires. Under Mono (X11) files copied in another program
 * arrive only as text in the text/uri-list form ("file:///..." a line), and GetFileDropList gives
 * null when the list is absent, so Arquivos reads the paths from such text.
 */
using System;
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
        public static bool TemArquivos() { return Arquivos().Count > 0; }

        public static StringCollection Arquivos()
        {
            StringCollection lista = Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList() : null;
            if (lista != null) return lista;
            lista = new StringCollection();
            if (Clipboard.ContainsText())
            {
                foreach (string linha in Clipboard.GetText().Split('\n'))
                {
                    if (linha.Trim().StartsWith("file://")) lista.Add(new Uri(linha.Trim()).LocalPath);
                }
            }
            return lista;
        }
    }
}
