/*
 * Starts the technician program and handles its sign-in. The sign-in dialog must succeed before
 * the main window runs. FormLogin calls Central.Login on a worker thread, and Login stores the
 * user and password in ProgramaTecnico's static fields before sending. Every later request
 * (status, history, events, connections) copies those fields into its message. Each command opens
 * its own connection, sends one line and reads one reply. A remembered password goes into a
 * per-user file, encrypted with Windows DPAPI, so only the same Windows account can read it back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZalnoRel {

    // Programa do TÉCNICO.
    internal static class ProgramaTecnico {
        public const string NomeProduto = "ZalnoRel Técnico";
        public const string Versao = "1.4.14";

        [STAThread]
        static void Main() {
            Nativo.TentarDpi();
            // The update timer starts before the login dialog, so the version check runs even
            // while the technician has not signed in yet.
            AtualizacaoTecnico.Iniciar();
            Application.EnableVisualStyles();
            // SetCompatibleTextRenderingDefault must come before any form is created, which is why
            // it precedes FormLogin.
            Application.SetCompatibleTextRenderingDefault(false);
            LimparCopiasAntigas();
            using (FormLogin login = new FormLogin()) {
                // Any result other than OK, including closing the dialog, ends the program without
                // opening FormTecnico.
                if (login.ShowDialog() != DialogResult.OK) {
                    return;
                }
            }
            Application.Run(new FormTecnico());
        }

        // Pasta das cópias temporárias, em %TEMP%.
        public static string PastaCopiados =>
            Path.Combine(Path.GetTempPath(), "SyteRen", "copiados");

        // Apaga cópias velhas de execuções anteriores (pasta com mais de 2 dias),
        // para a pasta não crescer sem fim.
        static void LimparCopiasAntigas() {
            try {
                if (!Directory.Exists(PastaCopiados)) return;
                foreach (string p in Directory.GetDirectories(PastaCopiados)) {
                    // Only subfolders are aged, by creation time; loose files directly inside
                    // PastaCopiados are never removed here.
                    if (Directory.GetCreationTime(p) < DateTime.Now.AddDays(-2)) {
                        // Each delete has its own catch so one locked folder does not stop the
                        // others from being cleaned.
                        try { Directory.Delete(p, true); } catch (Exception) { }
                    }
                }
            } catch (Exception) { }
        }

        public static string Pasta {
            get {
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyteRen");
                // CreateDirectory does nothing when the folder exists, so every read of Pasta
                // returns a path that is there.
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static string Proteger(string texto) {
            if (string.IsNullOrEmpty(texto)) return "";
            // CurrentUser scope ties the result to this Windows account; empty input maps to an
            // empty string rather than an encrypted blob.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(texto), null, DataProtectionScope.CurrentUser));
        }

        public static string Abrir(string b64) {
            if (string.IsNullOrEmpty(b64)) return "";
            // Any failure (bad Base64, data from another account or machine) yields an empty
            // string, which FormLogin reads as no saved password.
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(b64), null, DataProtectionScope.CurrentUser)); }
            catch (Exception) { return ""; }
        }

        // Credenciais de técnico, mantidas em memória durante a sessão.
        public static string Usuario = "";
        /// <summary>
        /// Set by Central.Login and read by every Central request, so Login must run first.
        /// </summary>
        public static string Senha = "";
        public static string Nome = "";
    }

    // Comandos da central dedicada do técnico (modo técnico).
    internal static class Central {
        public static bool HistoricoSoProprio;
        static Dictionary<string, object> Pedir(Dictionary<string, object> msg) {
            // These lines write the credentials into the caller's dictionary itself, not into a
            // copy.
            msg["usuario"] = ProgramaTecnico.Usuario;
            msg["senha"] = ProgramaTecnico.Senha;
            // A new connection per call; the using block closes it after exactly one request line
            // and one reply line.
            using (Conexao con = Conexao.Abrir(12000)) {
                con.EnviarLinha(msg);
                return con.LerLinha();
            }
        }

        public static string Login(string usuario, string senha) {
            // Credentials are stored before the request because Pedir reads them from these
            // fields.
            ProgramaTecnico.Usuario = usuario;
            ProgramaTecnico.Senha = senha;
            Dictionary<string, object> r = Pedir(Json.Msg("tipo", "login"));
            if (!Json.Bool(r, "ok")) throw new Exception(Json.Str(r, "erro"));
            ProgramaTecnico.Nome = Json.Str(r, "nome");
            return ProgramaTecnico.Nome;
        }

        public static HashSet<string> Online(List<string> ids) {
            HashSet<string> set = new HashSet<string>();
            // An empty list returns at once without contacting the server.
            if (ids.Count == 0) return set;
            Dictionary<string, object> r = Pedir(Json.Msg("tipo", "status", "ids", ids));
            object o;
            // A reply without ok, or whose online value is not a list, produces an empty set
            // instead of an exception.
            if (Json.Bool(r, "ok") && r.TryGetValue("online", out o) && o is List<object>) {
                foreach (object id in (List<object>)o) set.Add(id.ToString());
            }
            return set;
        }

        public static List<Dictionary<string, object>> Historico(string id, int limite) {
            // Credentials are added inline instead of through Pedir because the read timeout must
            // be changed between sending and reading.
            Dictionary<string, object> r = Json.Msg("tipo", "historico", "id", id, "limite", limite, "usuario", ProgramaTecnico.Usuario, "senha", ProgramaTecnico.Senha);
            using (Conexao con = Conexao.Abrir(15000)) {
                con.EnviarLinha(r);
                con.Fluxo.ReadTimeout = 30000;
                r = con.LerLinha(16777216);
                if (!Json.Bool(r, "ok")) throw new Exception(Json.Str(r, "erro"));
                HistoricoSoProprio = r.ContainsKey("todos") && !Json.Bool(r, "todos");
                List<Dictionary<string, object>> itens = new List<Dictionary<string, object>>();
                object o;
                if (r.TryGetValue("itens", out o) && o is List<object>) {
                    // Entries that are not objects are skipped silently.
                    foreach (object x in (List<object>)o) if (x is Dictionary<string, object>) itens.Add((Dictionary<string, object>)x);
                }
                return itens;
            }
        }

        public static void Evento(string id, string evento, string detalhe) {
            // Fire-and-forget on the thread pool: the caller never waits, and any network or
            // server error is discarded.
            ThreadPool.QueueUserWorkItem(delegate {
                try { Pedir(Json.Msg("tipo", "evento", "id", id, "evento", evento, "detalhe", detalhe)); }
                catch (Exception) { }
            });
        }

        public static Conexao Conectar(string id) {
            // Unlike Pedir, the connection is not disposed on success; it is returned open and the
            // caller owns it.
            Conexao con = Conexao.Abrir(12000);
            try {
                con.EnviarLinha(Json.Msg("tipo", "conectar", "id", id, "usuario", ProgramaTecnico.Usuario, "senha", ProgramaTecnico.Senha));
                // A long read timeout (75000) lets the server wait for the remote side before
                // replying.
                con.Fluxo.ReadTimeout = 75000;
                Dictionary<string, object> r = con.LerLinha();
                if (!Json.Bool(r, "ok")) throw new Exception(Json.Str(r, "erro"));
                return con;
            } catch (Exception) {
                con.Dispose();
                throw;
            }
        }
    }

    // Tela de login do técnico.
    internal class FormLogin : Form {
        readonly TextBox usuario, senha;
        readonly CheckBox lembrar;
        readonly Label erro;
        readonly Button entrar;
        readonly string arq;

        public FormLogin() {
            arq = Path.Combine(ProgramaTecnico.Pasta, "login.cfg");
            Marca.Escalar(this);
            Text = ProgramaTecnico.NomeProduto;
            if (Marca.Icone != null) Icon = Marca.Icone;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            BackColor = Color.White;
            ClientSize = new Size(460, 300);
            Controls.Add(Marca.Cabecalho(460, "Central de Suporte", "Entre com seu usuário de técnico"));

            usuario = Campo("Usuário:", 112, false);
            senha = Campo("Senha:", 152, true);

            lembrar = new CheckBox();
            lembrar.Text = "Lembrar neste computador";
            lembrar.Location = new Point(100, 190);
            lembrar.AutoSize = true;
            Controls.Add(lembrar);

            erro = new Label();
            erro.ForeColor = Color.FromArgb(190, 40, 40);
            erro.Location = new Point(20, 216);
            erro.Size = new Size(420, 34);
            Controls.Add(erro);

            entrar = Marca.Botao("Entrar", Marca.Verde, 120, 36);
            entrar.Location = new Point(320, 252);
            entrar.Click += delegate { Entrar(); };
            Controls.Add(entrar);
            AcceptButton = entrar;

            try {
                if (File.Exists(arq)) {
                    string[] l = File.ReadAllLines(arq);
                    if (l.Length > 0) usuario.Text = l[0];
                    // The checkbox starts checked only when a saved password decrypts to something
                    // non-empty.
                    if (l.Length > 1) { senha.Text = ProgramaTecnico.Abrir(l[1]); lembrar.Checked = (senha.Text != ""); }
                }
            } catch (Exception) { }

            // With a user already filled in, focus goes to the password box.
            Shown += delegate { (usuario.Text == "" ? usuario : senha).Focus(); };
        }

        TextBox Campo(string rotulo, int y, bool oculto) {
            Label l = new Label();
            l.Text = rotulo;
            // The label sits 4 pixels lower than its text box so the texts line up.
            l.Location = new Point(20, y + 4);
            l.AutoSize = true;
            TextBox t = new TextBox();
            t.Location = new Point(100, y);
            t.Width = 340;
            t.Font = new Font("Segoe UI", 11F);
            t.UseSystemPasswordChar = oculto;
            Controls.Add(l);
            Controls.Add(t);
            return t;
        }

        void Entrar() {
            // Only the user name is trimmed; the password is sent exactly as typed.
            string u = usuario.Text.Trim(), s = senha.Text;
            if (u == "" || s == "") { erro.Text = "Preencha usuário e senha."; return; }
            // Disabling the button prevents a second login from starting while this one is in
            // flight.
            entrar.Enabled = false;
            erro.ForeColor = Color.Gray;
            erro.Text = "Conectando à central...";
            // Login blocks on the network, so it runs off the UI thread; BeginInvoke brings the
            // result back to the form's thread.
            Thread th = new Thread(delegate () {
                string falha = null;
                try { Central.Login(u, s); }
                catch (Exception ex) { falha = ex.Message; }
                BeginInvoke((MethodInvoker)delegate () {
                    entrar.Enabled = true;
                    if (falha != null) { erro.ForeColor = Color.FromArgb(190, 40, 40); erro.Text = falha; return; }
                    // Written on every success: the user is always remembered, and unchecking the
                    // box replaces a saved password with an empty line.
                    try { File.WriteAllLines(arq, new string[] { u, lembrar.Checked ? ProgramaTecnico.Proteger(s) : "" }); }
                    catch (Exception) { }
                    // Setting DialogResult closes the modal dialog with OK, which Main checks
                    // before opening the main window.
                    DialogResult = DialogResult.OK;
                });
            });
            // A background thread does not keep the process alive if the dialog is closed
            // mid-login.
            th.IsBackground = true;
            th.Start();
        }
    }

    internal class ClienteSalvo {
        public string Nome;
        public string Id;
        public bool Online;
        public string SenhaProtegida = "";
    }
}
