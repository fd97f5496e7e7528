/*
 * Reads key=value settings once, on first use. It loads the file embedded in the executable first,
 * then a servidor.cfg in the program folder, and the second overwrites matching keys. Keys are
 * stored in lowercase, so lookups through Texto must use lowercase names. Read failures are
 * swallowed and leave whatever was already read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;

namespace ZalnoRel
{
    // Configuração embarcada dentro do EXE, ou externa em servidor.cfg na mesma
    // pasta -- esta última tem preferência, para o endereço poder ser trocado
    // sem recompilar.
    internal static class Config
    {
        private static Dictionary<string, string> valores;

        private static void Carregar()
        {
            if (valores != null) return;
            // The dictionary is assigned before reading, so a failed read is not retried and
            // lookups then fall back to defaults.
            valores = new Dictionary<string, string>();

            try
            {
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("servidor.cfg");
                if (s != null)
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                        Ler(r.ReadToEnd());
            }
            catch { }

            try
            {
                string arq = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servidor.cfg");
                if (File.Exists(arq)) Ler(File.ReadAllText(arq, Encoding.UTF8));
            }
            catch { }
        }

        private static void Ler(string texto)
        {
            // Descarta a assinatura UTF-8 (BOM), que senão ficaria presa na primeira chave.
            string baseSemBom = texto.TrimStart('\uFEFF');
            // Splitting on '\n' and trimming also removes a trailing '\r'. Lines that are blank,
            // start with '#', or have no key before '=' are skipped.
            foreach (string linha in baseSemBom.Split('\n'))
            {
                string l = linha.Trim();
                if (l == "" || l.StartsWith("#")) continue;
                int i = l.IndexOf('=');
                if (i <= 0) continue;
                // Only the first '=' splits, so 'Porta = 6000' stores porta → '6000' and later '='
                // signs stay in the value.
                valores[l.Substring(0, i).Trim().ToLowerInvariant()] = l.Substring(i + 1).Trim();
            }
        }

        public static string Texto(string chave, string padrao)
        {
            Carregar();
            string v;
            // An empty value counts as missing and returns the default.
            return (valores.TryGetValue(chave, out v) && v != "") ? v : padrao;
        }

        public static int Numero(string chave, int padrao)
        {
            int n;
            return int.TryParse(Texto(chave, ""), out n) ? n : padrao;
        }

        public static Color Cor(string chave, Color padrao)
        {
            string v = Texto(chave, "");
            if (v == "") return padrao;
            // The leading '#' is optional: '2B5E89' is read as '#2B5E89'. Anything that fails to
            // parse gives the default.
            try { return ColorTranslator.FromHtml(v.StartsWith("#") ? v : "#" + v); }
            catch { return padrao; }
        }

        public static string Endereco { get { return Texto("endereco", ""); } }
        public static int Porta { get { return Numero("porta", 5960); } }
        public static string Impressao{ get { return Texto("impressao", ""); } }

        // Nome que aparece nas mensagens.
        public static string Empresa { get { return Texto("empresa", "ZalnoRel Software"); } }
        public static string Telefone { get { return Texto("telefone", ""); } }
    }
}
