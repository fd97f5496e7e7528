/*
 * Checks periodically for a newer version of the technician program and tells listeners when
 * availability changes. Iniciar creates a single timer that calls Consultar at once and then every
 * 30 minutes. Consultar downloads a small JSON document, and NovaVersao compares its versao field
 * with the installed Versao. An empty versaoDisponivel means nothing newer is known. Only a change
 * in that value raises Alterou, and AbrirDownload opens the download page in the shell.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZalnoRel {
    internal static class AtualizacaoTecnico {
        public const string UrlVersao = "https://updates.example/remote/versao.json";
        public const string UrlDownload = "https://tecnico.example/";
        static readonly object trava = new object();
        static System.Threading.Timer timer;
        static volatile string versaoDisponivel = "";
        static int consultando;
        public static bool Disponivel { get { return versaoDisponivel.Length > 0; } }
        public static event Action Alterou;

        public static void Iniciar() {
            lock (trava) {
                if (timer != null) return;
                // Due time 0 and period 1800000 ms: the first check starts immediately on a pool
                // thread, then repeats every 30 minutes.
                timer = new System.Threading.Timer(delegate(object estado) { Consultar(); }, null, 0, 1800000);
            }
        }

        public static string NovaVersao(string json, string instalada) {
            try {
                var raiz = Json.Ler(json.TrimStart('\uFEFF'));
                string v = Json.Str(raiz, "versao").Trim();
                Version nova, atual;
                if (!Version.TryParse(v, out nova) || !Version.TryParse(instalada, out atual)) return "";
                nova = new Version(nova.Major, nova.Minor, Math.Max(0, nova.Build), Math.Max(0, nova.Revision));
                atual = new Version(atual.Major, atual.Minor, Math.Max(0, atual.Build), Math.Max(0, atual.Revision));
                return nova.CompareTo(atual) > 0 ? v : "";
            } catch (Exception) { return ""; }
        }

        public static void Consultar() {
            // If a check is still running, an overlapping timer tick returns at once instead of
            // starting a second one.
            if (Interlocked.Exchange(ref consultando, 1) != 0) return;
            try {
                // OR-ing in TLS 1.2 changes this process-wide setting, which .NET Framework 4.5
                // does not enable by default.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest req=(HttpWebRequest)WebRequest.Create(UrlVersao);
                req.Timeout=5000; req.ReadWriteTimeout=5000; req.MaximumAutomaticRedirections=3;
                req.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                req.Accept="application/json"; req.UserAgent="SyteRen/" + ProgramaTecnico.Versao;
                string json;
                using (HttpWebResponse resp=(HttpWebResponse)req.GetResponse()) using (Stream fs=resp.GetResponseStream()) using (MemoryStream ms=new MemoryStream()) {
                    byte[] b=new byte[1024]; int n;
                    // Reads in 1 KB chunks and aborts once the body would exceed 4096 bytes; the
                    // outer catch swallows the exception.
                    while ((n=fs.Read(b,0,b.Length))>0) { if(ms.Length+n>4096) throw new IOException("JSON de versao muito grande."); ms.Write(b,0,n); }
                    json=Encoding.UTF8.GetString(ms.ToArray());
                }
                string v = Json.Str(Json.Ler(json.TrimStart('\uFEFF')), "versao").Trim();
                Version ignorado;
                // An unparsable version returns early, so a bad reply leaves the previously known
                // availability unchanged.
                if (!Version.TryParse(v, out ignorado)) return;
                string nova = NovaVersao(json, ProgramaTecnico.Versao);
                if (nova == versaoDisponivel) return;
                versaoDisponivel = nova;
                Action evento = Alterou;
                // Handlers are called one by one so an exception in one does not skip the rest;
                // from the timer they run on a pool thread, not the UI thread.
                if (evento != null) foreach (Action item in evento.GetInvocationList()) { try { item(); } catch (Exception) { } }
            } catch (Exception) { } finally { Interlocked.Exchange(ref consultando, 0); }
        }

        public static void AbrirDownload() {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(UrlDownload) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show("Não foi possível abrir o download: " + ex.Message, ProgramaTecnico.NomeProduto, MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }
    }
}
