/*
 * Runs the technician's main window: a saved client list persisted to a text file, a connect box,
 * and a live online-status column. Loading fills the in-memory list once. Every later edit,
 * removal or password change rewrites the whole file and rebuilds the ListView from that same
 * list. A WinForms timer starts when the form is shown and polls online status every 15 seconds on
 * a background thread. Results are marshalled back with BeginInvoke. Connecting resolves the ID to
 * a saved client when possible and asks for a password only when none is stored. It then hands the
 * derived key to a remote window. A client file that could not be read is never rewritten.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZalnoRel
{
    internal class FormTecnico : Form
    {
        private readonly TextBox txtId;
        private readonly ListView lista;
        /// <summary>
        /// Single source of truth for saved clients; AtualizarLista sorts it in place by name, and
        /// each ListView item's Tag points back at the same ClienteSalvo object.
        /// </summary>
        private readonly List<ClienteSalvo> clientes = new List<ClienteSalvo>();
        /// <summary>
        /// One line per client: name|id|protected password, UTF-8.
        /// </summary>
        private readonly string arq = Path.Combine(ProgramaTecnico.Pasta, "clientes.cfg");
        /// <summary>
        /// Why the file could not be read; while set, Salvar leaves the file as it is.
        /// </summary>
        private string erroLeitura;
        private readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// Set while an online query is in flight so timer ticks and edits never start a second
        /// thread; cleared on the worker thread, hence volatile.
        /// </summary>
        private volatile bool consultando;

        public FormTecnico()
        {
            Marca.Escalar(this);
            Text = ProgramaTecnico.NomeProduto + " " + ProgramaTecnico.Versao + " - " + ProgramaTecnico.Nome;
            if (Marca.Icone != null)
            {
                Icon = Marca.Icone;
            }
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.White;
            ClientSize = new Size(560, 560);
            Controls.Add(Marca.Cabecalho(560, "Central de Suporte", "Técnico: " + ProgramaTecnico.Nome));

            Label l = new Label();
            l.Text = "Acessar o ID do cliente:";
            l.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            l.Location = new Point(20, 108);
            l.AutoSize = true;
            Controls.Add(l);

            txtId = new TextBox();
            txtId.Font = new Font("Segoe UI", 18, FontStyle.Bold);
            txtId.Location = new Point(20, 134);
            txtId.Width = 330;
            Controls.Add(txtId);

            Button ok = Marca.Botao("Conectar", Marca.Verde, 180, 41); ok.Location = new Point(360, 133); ok.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            // Non-digits are stripped before connecting, so typing "123 456-789" connects to
            // "123456789".
            ok.Click += delegate { Conectar(SoDigitos(txtId.Text), null); };
            Controls.Add(ok);
            AcceptButton = ok;

            Label l2 = new Label();
            l2.Text = "Meus clientes";
            l2.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            l2.Location = new Point(20, 196);
            l2.AutoSize = true;
            Controls.Add(l2);

            lista = new ListView();
            lista.View = View.Details;
            lista.FullRowSelect = true;
            lista.MultiSelect = false;
            lista.HideSelection = false;
            lista.Font = new Font("Segoe UI", 10);
            lista.Location = new Point(20, 220);
            lista.Size = new Size(520, 270);
            lista.Columns.Add("Cliente", 250);
            lista.Columns.Add("ID", 130);
            lista.Columns.Add("Situação", 120);
            lista.DoubleClick += delegate { ConectarSelecionado(); };
            Controls.Add(lista);

            int x = 20;
            foreach (string a in new string[] { "Acessar", "Adicionar", "Editar", "Remover", "Histórico" })
            {
                // Each handler gets its own copy of the caption, so every button dispatches on its
                // own label rather than on a shared loop variable.
                string acao = a;
                Button b = Marca.Botao(a, a == "Acessar" ? Marca.Verde : (a == "Histórico" ? Color.FromArgb(43, 94, 137) : Marca.Cinza), 96, 32);
                b.Location = new Point(x, 504);
                // 96 px width plus 10 px gap places the five buttons at x = 20, 126, 232, 338 and
                // 444, so the last one ends at 540, flush with the list's right edge.
                x += 106;
                b.Click += delegate
                {
                    // Any caption not matched earlier falls through to Remover, which is only
                    // "Remover".
                    if (acao == "Acessar") ConectarSelecionado();
                    else if (acao == "Adicionar") Editar(null);
                    else if (acao == "Editar") { ClienteSalvo c = Selecionado(); if (c != null) Editar(c); }
                    else if (acao == "Histórico") AbrirHistorico();
                    else Remover();
                };
                Controls.Add(b);
            }

            LinkLabel novaVersao = new LinkLabel();
            novaVersao.Text = "NOVA VERSÃO DISPONÍVEL";
            novaVersao.AutoSize = true;
            novaVersao.Location = new Point(20, 542);
            novaVersao.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            novaVersao.LinkColor = Color.FromArgb(30, 100, 170);
            novaVersao.Visible = AtualizacaoTecnico.Disponivel;
            novaVersao.LinkClicked += delegate { AtualizacaoTecnico.AbrirDownload(); };
            Controls.Add(novaVersao);

            // Alterou handlers call BeginInvoke so the label is updated on the form's thread
            // whichever thread raises the event. The handle checks and the caught
            // InvalidOperationException cover a form that is closing or not yet shown.
            Action atualizarAviso = delegate
            {
                if (IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke((MethodInvoker)delegate { if (!IsDisposed) novaVersao.Visible = AtualizacaoTecnico.Disponivel; }); }
                catch (InvalidOperationException) { }
            };
            AtualizacaoTecnico.Alterou += atualizarAviso;
            // Re-read at display time because the flag may change between construction and Shown,
            // when no handle existed for atualizarAviso to invoke on.
            Shown += delegate { novaVersao.Visible = AtualizacaoTecnico.Disponivel; };
            // Unsubscribing from the static event on close stops it from reaching a disposed form.
            FormClosed += delegate { AtualizacaoTecnico.Alterou -= atualizarAviso; };

            Carregar();
            AtualizarLista();

            timer = new System.Windows.Forms.Timer();
            timer.Interval = 15000;
            timer.Tick += delegate { ConsultarOnline(); };
            // This is a second Shown handler, and both run. The first status query fires
            // immediately, then the timer repeats it every 15 s.
            Shown += delegate { ConsultarOnline(); timer.Start(); txtId.Focus(); };
        }

        /// <summary>
        /// char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
        /// </summary>
        private static string SoDigitos(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (char.IsDigit(c)) sb.Append(c);
            }
            return sb.ToString();
        }

        private ClienteSalvo Selecionado()
        {
            return lista.SelectedItems.Count == 0 ? null : (ClienteSalvo)lista.SelectedItems[0].Tag;
        }

        private void ConectarSelecionado()
        {
            ClienteSalvo s = Selecionado();
            if (s != null) Conectar(s.Id, s);
        }

        /// <summary>
        /// salvo is null when connecting from the ID box. A salvo is then looked up by exact ID;
        /// with duplicate IDs the last matching entry wins.
        /// </summary>
        private void Conectar(string id, ClienteSalvo salvo)
        {
            if (id == "")
            {
                MessageBox.Show(this, "Digite o ID do cliente.");
                return;
            }
            if (salvo == null)
            {
                foreach (ClienteSalvo c in clientes)
                {
                    if (c.Id == id) salvo = c;
                }
            }
            // A stored password skips the prompt entirely. A missing one, or one that Abrir
            // returns as empty, leads to asking.
            string senha = salvo != null ? ProgramaTecnico.Abrir(salvo.SenhaProtegida) : "";
            if (senha == "")
            {
                bool lembrar;
                // The "remember" checkbox is offered only for saved clients, because an ad-hoc ID
                // has no record to store the password in.
                senha = FormSenhaCliente.Perguntar(this, salvo != null ? salvo.Nome : Identidade.Formatar(id), salvo != null, out lembrar);
                // Null means the dialog was cancelled; nothing opens.
                if (senha == null) return;
                if (lembrar && salvo != null)
                {
                    salvo.SenhaProtegida = ProgramaTecnico.Proteger(senha);
                    Salvar();
                }
            }
            // The callback given to JanelaRemota erases the remembered password and rewrites the
            // file when invoked. It writes only if a saved client actually had one.
            JanelaRemota jr = new JanelaRemota(id, salvo != null ? salvo.Nome : "", Protocolo.Chave(senha), delegate
            {
                if (salvo != null && salvo.SenhaProtegida != "")
                {
                    salvo.SenhaProtegida = "";
                    Salvar();
                }
            });
            jr.Show();
        }

        private void AbrirHistorico()
        {
            Dictionary<string, string> nomes = new Dictionary<string, string>();
            // Maps every saved ID to its name for FormHistorico; with duplicate IDs the later
            // entry's name is used.
            foreach (ClienteSalvo c in clientes) nomes[c.Id] = c.Nome;
            ClienteSalvo s = Selecionado();
            // Passes the selected client's ID, or an empty string when nothing is selected.
            FormHistorico f = new FormHistorico(s != null ? s.Id : "", nomes);
            f.Show(this);
        }

        /// <summary>
        /// A null argument means "add". The dialog is pre-filled with the digits from the ID box,
        /// so an ID typed above can be saved directly.
        /// </summary>
        private void Editar(ClienteSalvo c)
        {
            bool novo = c == null;
            string nome = novo ? "" : c.Nome;
            string id = novo ? SoDigitos(txtId.Text) : c.Id;
            // On cancel nothing has been added or changed yet, because the new ClienteSalvo is
            // created only after OK.
            if (!FormCliente.Editar(this, ref nome, ref id)) return;
            if (novo)
            {
                c = new ClienteSalvo();
                clientes.Add(c);
            }
            // Trocar o ID invalida a senha guardada (era de outra pessoa)
            if (c.Id != id) c.SenhaProtegida = "";
            c.Nome = nome;
            c.Id = id;
            Salvar();
            AtualizarLista();
            // Refreshes status so a newly added or re-ID'd client does not sit as Offline until
            // the next tick.
            ConsultarOnline();
        }

        private void Remover()
        {
            ClienteSalvo s = Selecionado();
            if (s == null) return;
            if (MessageBox.Show(this, "Remover " + s.Nome + " da lista?", ProgramaTecnico.NomeProduto,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Removes by reference, so only this entry goes even if another has the same ID.
            clientes.Remove(s);
            Salvar();
            AtualizarLista();
        }

        private void Carregar()
        {
            try
            {
                if (!File.Exists(arq)) return;
                // Fields beyond the third are ignored. Lines with fewer than two fields or a blank
                // ID are skipped. The name is kept untrimmed while the ID is trimmed.
                foreach (string linha in File.ReadAllLines(arq, Encoding.UTF8))
                {
                    string[] p = linha.Split('|');
                    if (p.Length < 2 || p[1].Trim() == "") continue;
                    ClienteSalvo c = new ClienteSalvo();
                    c.Nome = p[0];
                    c.Id = p[1].Trim();
                    c.SenhaProtegida = p.Length > 2 ? p[2] : "";
                    clientes.Add(c);
                }
            }
            catch (Exception e)
            { erroLeitura = e.Message; }
        }

        private void Salvar()
        {
            // A file that could not be read is left as it is, so its clients are not lost.
            if (erroLeitura != null)
            {
                MessageBox.Show(this, "Não foi possível ler a lista de clientes, e ela não será gravada:\n" + erroLeitura);
                return;
            }
            List<string> linhas = new List<string>();
            foreach (ClienteSalvo c in clientes)
            {
                // Pipes in the name become spaces so the line still splits into name, ID and
                // password. IDs from FormCliente are digits only and cannot contain a pipe.
                linhas.Add(c.Nome.Replace("|", " ") + "|" + c.Id + "|" + c.SenhaProtegida);
            }
            try
            {
                // Rewrites the whole file each time; on a failed write the in-memory list stays as
                // edited.
                File.WriteAllLines(arq, linhas.ToArray(), Encoding.UTF8);
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Não foi possível gravar a lista de clientes:\n" + e.Message);
            }
        }

        private void AtualizarLista()
        {
            // Sorts the backing list itself, not just the view, so clientes order always matches
            // the displayed order.
            clientes.Sort(delegate(ClienteSalvo a, ClienteSalvo b) { return string.Compare(a.Nome, b.Nome, StringComparison.CurrentCultureIgnoreCase); });
            lista.BeginUpdate();
            lista.Items.Clear();
            foreach (ClienteSalvo c in clientes)
            {
                // A nine-digit ID shows as "123 456 789". Online shows as green "● Online",
                // otherwise grey "Offline".
                ListViewItem item = new ListViewItem(new string[] { c.Nome, Identidade.Formatar(c.Id), c.Online ? "● Online" : "Offline" });
                item.ForeColor = c.Online ? Color.FromArgb(30, 130, 50) : Color.Gray;
                item.Tag = c;
                lista.Items.Add(item);
            }
            lista.EndUpdate();
        }

        private void ConsultarOnline()
        {
            if (consultando) return;
            consultando = true;
            List<string> ids = new List<string>();
            // IDs are copied on the UI thread so the worker never touches the live list.
            foreach (ClienteSalvo c in clientes) ids.Add(c.Id);
            Thread t = new Thread(delegate()
            {
                HashSet<string> on = null;
                try { on = Central.Online(ids); }
                catch
                { }
                // Cleared before the UI update, so the next tick can query again even if this
                // result is dropped.
                consultando = false;
                // A failed or throwing query leaves every client's previous Online value
                // untouched.
                if (on == null) return;
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        // Applies the result to the current list. A client added after the
                        // snapshot was taken is marked Offline until the next query.
                        foreach (ClienteSalvo c in clientes) c.Online = on.Contains(c.Id);
                        // AtualizarLista clears all items, so the selection is remembered by ID
                        // and reselected afterwards.
                        string selId = Selecionado() != null ? Selecionado().Id : null;
                        AtualizarLista();
                        if (selId != null)
                        {
                            foreach (ListViewItem it in lista.Items)
                            {
                                if (((ClienteSalvo)it.Tag).Id == selId) it.Selected = true;
                            }
                        }
                    });
                }
                catch
                { }
            });
            t.IsBackground = true;
            t.Start();
        }
    }

    internal static class Identidade
    {
        public static string Formatar(string id)
        {
            // Only exactly nine characters are grouped in threes, e.g. "123456789" → "123 456
            // 789"; any other length is shown as is.
            return id.Length == 9 ? id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6, 3) : id;
        }
    }

    internal class FormCliente : Form
    {
        private readonly TextBox tNome;
        private readonly TextBox tId;

        /// <summary>
        /// The ref arguments change only when the user confirms with OK; they come back trimmed,
        /// and the ID is digits only.
        /// </summary>
        public static bool Editar(IWin32Window dono, ref string nome, ref string id)
        {
            using (FormCliente f = new FormCliente(nome, id))
            {
                if (f.ShowDialog(dono) != DialogResult.OK) return false;
                nome = f.tNome.Text.Trim();
                id = f.tId.Text.Trim();
                return true;
            }
        }

        private FormCliente(string nome, string id)
        {
            Marca.Escalar(this);
            Text = "Cliente";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 150);

            Controls.Add(new Label { Text = "Nome:", Location = new Point(16, 22), AutoSize = true });
            Controls.Add(new Label { Text = "ID:", Location = new Point(16, 60), AutoSize = true });
            tNome = new TextBox { Text = nome, Location = new Point(70, 18), Width = 270 };
            tId = new TextBox { Text = id, Location = new Point(70, 56), Width = 270 };
            Controls.Add(tNome);
            Controls.Add(tId);

            Button ok = new Button { Text = "Salvar", Location = new Point(180, 104), Width = 75 };
            Button cancela = new Button { Text = "Cancelar", Location = new Point(265, 104), Width = 75, DialogResult = DialogResult.Cancel };
            ok.Click += delegate
            {
                StringBuilder sb = new StringBuilder();
                foreach (char c in tId.Text)
                {
                    if (char.IsDigit(c)) sb.Append(c);
                }
                // The cleaned ID is written back into the box, so the user sees what will be saved
                // even when validation then fails.
                tId.Text = sb.ToString();
                if (tNome.Text.Trim() == "" || tId.Text == "")
                {
                    MessageBox.Show(this, "Preencha nome e ID.");
                    return;
                }
                // Setting DialogResult closes the modal dialog. Returning early above keeps it
                // open for correction.
                DialogResult = DialogResult.OK;
            };
            Controls.Add(ok);
            Controls.Add(cancela);
            AcceptButton = ok;
            CancelButton = cancela;
        }
    }

    internal class FormSenhaCliente : Form
    {
        private readonly TextBox t;
        private readonly CheckBox chk;

        /// <summary>
        /// Returns null on cancel and the typed text, untrimmed, on OK. lembrar is true only when
        /// OK was pressed with the checkbox ticked.
        /// </summary>
        public static string Perguntar(IWin32Window dono, string cliente, bool podeLembrar, out bool lembrar)
        {
            using (FormSenhaCliente f = new FormSenhaCliente(cliente, podeLembrar))
            {
                bool ok = f.ShowDialog(dono) == DialogResult.OK;
                lembrar = ok && f.chk.Checked;
                return ok ? f.t.Text : null;
            }
        }

        private FormSenhaCliente(string cliente, bool podeLembrar)
        {
            Marca.Escalar(this);
            Text = "Senha do cliente";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 160);

            Controls.Add(new Label { Text = "Senha de " + cliente + ":", Location = new Point(16, 16), AutoSize = true });
            t = new TextBox { Location = new Point(16, 40), Width = 328, UseSystemPasswordChar = true, Font = new Font("Segoe UI", 12) };
            Controls.Add(t);
            // When hidden the box stays unchecked, so lembrar comes back false for unsaved
            // clients.
            chk = new CheckBox { Text = "Lembrar a senha deste cliente", Location = new Point(16, 80), AutoSize = true, Visible = podeLembrar };
            Controls.Add(chk);
            Button ok = new Button { Text = "Acessar", Location = new Point(184, 116), Width = 75, DialogResult = DialogResult.OK };
            Button cancela = new Button { Text = "Cancelar", Location = new Point(269, 116), Width = 75, DialogResult = DialogResult.Cancel };
            Controls.Add(ok);
            Controls.Add(cancela);
            AcceptButton = ok;
            CancelButton = cancela;
        }
    }
}
