/*
 * Shows an access-history window. On first display and on each search it fetches up to 2000
 * records from Central.Historico on a background thread, then fills the list on the UI thread. The
 * records from the last successful load are kept in itens, and the export reuses them, so a file
 * always matches the most recent successful search rather than what is currently typed in the box.
 * NomeEvento, NomeCliente, Duracao and Detalhe turn one record into display text and are shared by
 * the list and the export.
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
    // Histórico de acessos, buscado na central com filtro opcional por ID do cliente.
    internal class FormHistorico : Form
    {
        private readonly TextBox txtId;
        private readonly ListView lista;
        private readonly Label lblInfo;
        /// <summary>
        /// Maps client IDs to names and is supplied by the caller. It may be null, and then names
        /// come only from the records.
        /// </summary>
        private readonly Dictionary<string, string> nomes;
        /// <summary>
        /// Holds the records of the last successful search. It starts empty, so Exportar can check
        /// Count even before any load finishes.
        /// </summary>
        private List<Dictionary<string, object>> itens = new List<Dictionary<string, object>>();
        /// <summary>
        /// Counts the searches; only the newest one's result is shown.
        /// </summary>
        private int buscas;

        public FormHistorico(string idInicial, Dictionary<string, string> nomesClientes)
        {
            nomes = nomesClientes;
            Marca.Escalar(this);
            Text = "Histórico de acessos  -  " + ProgramaTecnico.NomeProduto;
            if (Marca.Icone != null) Icon = Marca.Icone;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(980, 560);
            MinimumSize = new Size(700, 400);
            BackColor = Color.White;

            Panel topo = new Panel();
            topo.Dock = DockStyle.Top;
            topo.Height = 48;
            topo.BackColor = Color.FromArgb(240, 242, 245);

            Label l1 = new Label { Text = "ID do cliente (vazio = todos):", AutoSize = true, Location = new Point(10, 15) };
            txtId = new TextBox { Text = idInicial, Location = new Point(196, 11), Width = 150, Font = new Font("Segoe UI", 10) };
            Button busca = Marca.Botao("Buscar", Marca.Verde, 90, 30);
            busca.Location = new Point(356, 9);
            busca.Click += delegate { Carregar(); };
            Button exp = Marca.Botao("Exportar para planilha", Marca.Cinza, 180, 30);
            exp.Location = new Point(454, 9);
            exp.Click += delegate { Exportar(); };
            lblInfo = new Label { AutoSize = true, Location = new Point(646, 15), ForeColor = Color.Gray };
            topo.Controls.AddRange(new Control[] { l1, txtId, busca, exp, lblInfo });
            // Pressing Enter in the ID box runs the same search as the button.
            AcceptButton = busca;

            lista = new ListView();
            lista.View = View.Details;
            lista.FullRowSelect = true;
            lista.Font = new Font("Segoe UI", 9);
            lista.Dock = DockStyle.Fill;
            lista.Columns.Add("Data / hora", 135);
            lista.Columns.Add("Evento", 170);
            lista.Columns.Add("Técnico", 120);
            lista.Columns.Add("Cliente", 170);
            lista.Columns.Add("ID", 95);
            lista.Columns.Add("Duração", 75);
            lista.Columns.Add("Detalhes", 300);

            // The fill list is added before the top panel, so the panel docks first and the list
            // takes the space left below it.
            Controls.Add(lista);
            Controls.Add(topo);
            // Loading on Shown rather than in the constructor means the window handle already
            // exists when the worker thread calls BeginInvoke.
            Shown += delegate { Carregar(); };
        }

        /// <summary>
        /// Maps the server's event codes to readable text. An unknown code is shown exactly as it
        /// came.
        /// </summary>
        private static string NomeEvento(string e)
        {
            switch (e)
            {
                case "acesso": return "Acesso realizado";
                case "recusado": return "Recusado pelo cliente";
                case "ocupado": return "Cliente ocupado";
                case "bloqueado": return "Bloqueado (senhas erradas)";
                case "tempo": return "Cliente não respondeu";
                case "senha_incorreta": return "Senha incorreta";
                case "arquivo_enviado": return "Arquivo enviado ao cliente";
                case "arquivo_baixado": return "Arquivo copiado do cliente";
                case "tecnico_ativado": return "Técnico ativado (WHMCS)";
                case "tecnico_desativado": return "Técnico desativado (WHMCS)";
                default: return e;
            }
        }

        /// <summary>
        /// A name from the caller's map, looked up by the record's 'id', takes precedence over the
        /// record's own 'cliente' field.
        /// </summary>
        private string NomeCliente(Dictionary<string, object> r)
        {
            string id = Json.Str(r, "id");
            string nome;
            if (nomes != null && nomes.TryGetValue(id, out nome)) return nome;
            return Json.Str(r, "cliente");
        }

        /// <summary>
        /// Formats the 'duracao' seconds. A value that is non-numeric, zero or negative gives an
        /// empty cell. For example, 125 gives '2min 05s'. From one hour on the seconds are dropped,
        /// so 3725 gives '1h02'.
        /// </summary>
        private static string Duracao(Dictionary<string, object> r)
        {
            int segundos;
            if (!int.TryParse(Json.Str(r, "duracao"), out segundos) || segundos <= 0) return "";
            if (segundos < 3600) return (segundos / 60) + "min " + (segundos % 60).ToString("00") + "s";
            return (segundos / 3600) + "h" + ((segundos % 3600) / 60).ToString("00");
        }

        /// <summary>
        /// For 'acesso' records the transferred megabytes go in front of the detail text: mb
        /// '12.34' with detail 'x' gives '12.3 MB transferidos  •  x'. The number is parsed with
        /// the invariant culture, so the server's value uses a dot. If it doesn't parse, mb stays 0
        /// and '0.0' is shown.
        /// </summary>
        private static string Detalhe(Dictionary<string, object> r)
        {
            string d = Json.Str(r, "detalhe");
            if (Json.Str(r, "evento") == "acesso")
            {
                double mb;
                double.TryParse(Json.Str(r, "mb"), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out mb);
                d = mb.ToString("0.0") + " MB transferidos" + (d != "" ? "  •  " + d : "");
            }
            return d;
        }

        private void Carregar()
        {
            string filtro = "";
            // Only digits are kept, so a typed '123 456 789' becomes '123456789'. An empty result
            // asks for all clients.
            foreach (char ch in txtId.Text) if (char.IsDigit(ch)) filtro += ch;
            lblInfo.Text = "Buscando na central...";
            int esta = ++buscas;
            new Thread(delegate()
            {
                List<Dictionary<string, object>> r = null;
                string erro = null;
                // 2000 is the record limit requested. The status text below marks a result that
                // reaches it as the most recent 2000.
                try { r = Central.Historico(filtro, 2000); }
                catch (Exception e) { erro = e.Message; }
                try
                {
                    // The list and the label may only be touched on the UI thread. If the form was
                    // closed in the meantime, BeginInvoke throws and the outer catch drops the
                    // result.
                    BeginInvoke((MethodInvoker)delegate
                    {
                        if (esta != buscas) return;
                        // On failure the previous list and itens stay as they were; only the
                        // status text changes.
                        if (erro != null) { lblInfo.Text = "Erro: " + erro; return; }
                        itens = r;
                        // BeginUpdate and EndUpdate stop the list from redrawing once for every
                        // added row.
                        lista.BeginUpdate();
                        lista.Items.Clear();
                        foreach (Dictionary<string, object> it in itens)
                        {
                            string ev = Json.Str(it, "evento");
                            ListViewItem li = new ListViewItem(new string[] {
                                Json.Str(it, "data"), NomeEvento(ev), Json.Str(it, "tecnico"),
                                NomeCliente(it), Identidade.Formatar(Json.Str(it, "id")),
                                Duracao(it), Detalhe(it) });
                            // Row colour depends on the event: green for completed accesses, blue
                            // for file and technician events, red for every other outcome.
                            if (ev == "acesso") li.ForeColor = Color.FromArgb(30, 120, 50);
                            else if (ev.StartsWith("arquivo") || ev.StartsWith("tecnico_")) li.ForeColor = Color.FromArgb(40, 90, 160);
                            else li.ForeColor = Color.FromArgb(180, 50, 40);
                            lista.Items.Add(li);
                        }
                        lista.EndUpdate();
                        lblInfo.Text = itens.Count + " registro(s)" + (itens.Count >= 2000 ? " (os 2000 mais recentes)" : "")
                            + (Central.HistoricoSoProprio ? "  -  somente os seus acessos" : "");
                    });
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        private void Exportar()
        {
            if (itens.Count == 0) { MessageBox.Show(this, "Nada para exportar."); return; }
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "Planilha (CSV)|*.csv";
                // The suggested file name carries the current date in year-month-day order.
                sfd.FileName = "historico-acessos-" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv";
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Data/hora;Evento;Técnico;Cliente;ID;Duração;Detalhes");
                foreach (Dictionary<string, object> it in itens)
                {
                    // The ID column holds the raw 'id' value, whereas the list shows it through
                    // Identidade.Formatar.
                    string[] c = { Json.Str(it, "data"), NomeEvento(Json.Str(it, "evento")), Json.Str(it, "tecnico"),
                                   NomeCliente(it), Json.Str(it, "id"), Duracao(it), Detalhe(it) };
                    // Every field is quoted and any inner quotes are doubled, so Ab"c is written
                    // as "Ab""c". Semicolons inside a field therefore don't split it.
                    for (int i = 0; i < c.Length; i++) c[i] = "\"" + c[i].Replace("\"", "\"\"") + "\"";
                    sb.AppendLine(string.Join(";", c));
                }
                try
                {
                    // The true argument makes the file start with a UTF-8 byte order mark, which
                    // lets spreadsheet programs recognise the encoding of accented text.
                    File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true));
                    MessageBox.Show(this, "Histórico exportado. Abra o arquivo no Excel.", "Exportar",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception e) { MessageBox.Show(this, "Erro ao salvar: " + e.Message); }
            }
        }
    }
}
