/*
 * Turns byte counts into the sizes shown to people: whole bytes below 1 KB, otherwise one decimal
 * with a comma, as in "12,5 KB", "3,2 MB" or "1,1 GB".
 */
using System.Globalization;

namespace ZalnoRel
{
    internal static class Formato
    {
        public static string Tamanho(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            string[] unidades = { "KB", "MB", "GB" };
            double v = bytes / 1024.0;
            int u = 0;
            while (v >= 1024 && u < unidades.Length - 1)
            {
                v /= 1024;
                u++;
            }
            return v.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " " + unidades[u];
        }
    }
}
