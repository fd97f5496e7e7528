/*
 * The small JSON used with the central: one object per line. Ler turns text into objects as
 * Dictionary<string, object>, arrays as List<object>, strings, bool, null and numbers (long when
 * whole, double otherwise). Escrever writes strings, numbers, booleans, lists and dictionaries.
 * Str reads any value back as text, numbers in the invariant culture, and "" when absent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalnoRel
{
    /// <summary>
    /// A hand-written recursive-descent parser and writer: Valor reads one value at a time and all
    /// parsing helpers share the position p by reference, each leaving it just past what it
    /// consumed.
    /// </summary>
    internal static class Json
    {
        // Monta uma mensagem a partir de pares chave, valor.
        public static Dictionary<string, object> Msg(params object[] pares)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            // Arguments are read as key, value pairs, and a key repeated later overwrites the
            // earlier value. An odd trailing element has no partner and is dropped, so Msg("a", 1,
            // "b") gives only {"a":1}.
            for (int i = 0; i + 1 < pares.Length; i += 2) d[(string)pares[i]] = pares[i + 1];
            return d;
        }

        public static string Str(Dictionary<string, object> d, string chave)
        {
            object o;
            // A missing key and a JSON null both give "". Numbers are written in the invariant
            // culture, so a long 5 gives "5" and a double 2.5 gives "2.5", never "2,5".
            if (!d.TryGetValue(chave, out o) || o == null) return "";
            if (o is bool) return (bool)o ? "true" : "false";
            if (o is IFormattable) return ((IFormattable)o).ToString(null, CultureInfo.InvariantCulture);
            return o.ToString();
        }

        public static bool Bool(Dictionary<string, object> d, string chave)
        {
            object o;
            // Only a real boolean true counts. The string "true" or the number 1 gives false.
            return d.TryGetValue(chave, out o) && o is bool && (bool)o;
        }

        public static Dictionary<string, object> Ler(string texto)
        {
            int p = 0;
            Dictionary<string, object> d = Valor(texto, ref p) as Dictionary<string, object>;
            Espacos(texto, ref p);
            // The top level must be an object. An array or a bare value gives null from the cast
            // and is rejected, and so is any text left after the object apart from trailing
            // whitespace.
            if (d == null || p != texto.Length) throw new FormatException("JSON inválido.");
            return d;
        }

        private static void Espacos(string t, ref int p)
        {
            while (p < t.Length && char.IsWhiteSpace(t[p])) p++;
        }

        private static void Esperar(string t, ref int p, char c)
        {
            Espacos(t, ref p);
            if (p >= t.Length || t[p] != c) throw new FormatException("JSON inválido.");
            p++;
        }

        private static object Valor(string t, ref int p)
        {
            Espacos(t, ref p);
            if (p >= t.Length) throw new FormatException("JSON inválido.");
            char c = t[p];
            if (c == '{')
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                p++;
                Espacos(t, ref p);
                if (p < t.Length && t[p] == '}') { p++; return d; }
                while (true)
                {
                    Espacos(t, ref p);
                    // A key is parsed as any value and then must turn out to be a string, so {1:2}
                    // fails here. A repeated key keeps the last value.
                    string chave = Valor(t, ref p) as string;
                    if (chave == null) throw new FormatException("JSON inválido.");
                    Esperar(t, ref p, ':');
                    d[chave] = Valor(t, ref p);
                    Espacos(t, ref p);
                    if (p < t.Length && t[p] == ',') { p++; continue; }
                    Esperar(t, ref p, '}');
                    return d;
                }
            }
            if (c == '[')
            {
                List<object> l = new List<object>();
                p++;
                Espacos(t, ref p);
                if (p < t.Length && t[p] == ']') { p++; return l; }
                while (true)
                {
                    l.Add(Valor(t, ref p));
                    Espacos(t, ref p);
                    if (p < t.Length && t[p] == ',') { p++; continue; }
                    Esperar(t, ref p, ']');
                    return l;
                }
            }
            if (c == '"') return Texto(t, ref p);
            if (Palavra(t, ref p, "true")) return true;
            if (Palavra(t, ref p, "false")) return false;
            if (Palavra(t, ref p, "null")) return null;
            // The run of number characters is taken greedily, and the parse below decides whether
            // it is valid. If no such character follows, num is empty, both parses fail, and the
            // exception below reports the unexpected character.
            int ini = p;
            while (p < t.Length && "+-0123456789.eE".IndexOf(t[p]) >= 0) p++;
            string num = t.Substring(ini, p - ini);
            long inteiro;
            double real;
            // Digits with an optional sign become a long, so "42" gives 42L. "1.5" and "1e3" are
            // not allowed by AllowLeadingSign and fall through to double, giving 1.5 and 1000.0. A
            // whole number too large for long also ends up as a double.
            if (long.TryParse(num, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out inteiro)) return inteiro;
            if (double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out real)) return real;
            throw new FormatException("JSON inválido.");
        }

        private static bool Palavra(string t, ref int p, string palavra)
        {
            // The comparison stops at the end of t, so "tru" at the end of the text does not match
            // "true" and falls through to the number branch.
            if (string.CompareOrdinal(t, p, palavra, 0, palavra.Length) != 0) return false;
            p += palavra.Length;
            return true;
        }

        private static string Texto(string t, ref int p)
        {
            StringBuilder sb = new StringBuilder();
            // This skips the opening quote that Valor has already seen.
            p++;
            while (true)
            {
                if (p >= t.Length) throw new FormatException("JSON inválido.");
                char c = t[p++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (p >= t.Length) throw new FormatException("JSON inválido.");
                char e = t[p++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (p + 4 > t.Length) throw new FormatException("JSON inválido.");
                        sb.Append((char)int.Parse(t.Substring(p, 4), NumberStyles.HexNumber));
                        p += 4;
                        break;
                    // \", \\ and \/ end up here and add the escaped character itself. An unknown
                    // escape such as \q keeps just the q.
                    default: sb.Append(e); break;
                }
            }
        }

        public static string Escrever(object o)
        {
            StringBuilder sb = new StringBuilder();
            Escrever(sb, o);
            return sb.ToString();
        }

        private static void Escrever(StringBuilder sb, object o)
        {
            // The order of these tests matters. A string is also IEnumerable, and a dictionary is
            // enumerable as well, so both must be tested before the IEnumerable branch, or they
            // would come out as arrays.
            if (o == null) sb.Append("null");
            else if (o is bool) sb.Append((bool)o ? "true" : "false");
            else if (o is string) EscreverTexto(sb, (string)o);
            else if (o is IDictionary)
            {
                sb.Append('{');
                bool primeiro = true;
                foreach (DictionaryEntry e in (IDictionary)o)
                {
                    if (!primeiro) sb.Append(',');
                    primeiro = false;
                    // Keys are always written as JSON strings, so an int key 3 becomes "3".
                    EscreverTexto(sb, e.Key.ToString());
                    sb.Append(':');
                    Escrever(sb, e.Value);
                }
                sb.Append('}');
            }
            else if (o is IEnumerable)
            {
                sb.Append('[');
                bool primeiro = true;
                foreach (object x in (IEnumerable)o)
                {
                    if (!primeiro) sb.Append(',');
                    primeiro = false;
                    Escrever(sb, x);
                }
                sb.Append(']');
            }
            else if (o is IFormattable) sb.Append(((IFormattable)o).ToString(null, CultureInfo.InvariantCulture));
            else EscreverTexto(sb, o.ToString());
        }

        private static void EscreverTexto(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }
    }
}
