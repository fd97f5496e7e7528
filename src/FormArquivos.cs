/*
 * Provides the file window of a remote session: it browses the client's drives and folders and
 * queues downloads and uploads for the JanelaRemota it was built with. Navigation is split in two:
 * Navegar only sends a listing request through janela.PedirLista, and the reply is applied by the
 * public MostrarLista, which is the only place that changes the open path. Both transfer
 * directions end in calls on janela. The form's only part in a transfer is AtualizarTransferencia,
 * which draws each Transferencia as a row in the queue panel; cancelling is passed back to janela.
 * The open remote path and the last local download folder are the only state the handlers share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZalnoRel
{
    // Item da lista de arquivos que veio do cliente.
    internal class ItemRemoto
    {
        /// <summary>
        /// Tipo picks how an entry behaves: 0 is a file that can be downloaded, and 2 shows its
        /// Tamanho as free space; any other value is opened by navigating into Caminho. Tipo is
        /// also used directly as the image index into icones. Data is read as DateTime ticks.
        /// </summary>
        public byte Tipo; public string Nome; public string Caminho; public long Tamanho; public long Data;
    }

    /// <summary>
    /// Nothing in this file reads or writes a GrupoClip; a Transferencia only points to one through
    /// Grupo.
    /// </summary>
    internal class GrupoClip
    {
        // Uma leva de arquivos transferidos juntos.
        public readonly List<Transferencia> Itens = new List<Transferencia>();
        public int Total;
        public int Feitos;
        public bool Baixando;   // true = cliente->tecnico ; false = tecnico->cliente
        public bool Falhou;
        public bool ColarAoConcluir;
        public string Assinatura;
    }

    internal class Transferencia
    {
        public int Id;
        public bool Baixando;                 // true = do cliente pra ca
        public string Nome;
        public string CaminhoLocal;
        public string CaminhoRemoto;
        public string PastaRemota;            // pasta de destino no cliente (quando enviando)
        public long Tamanho, Feito;
        public FileStream F;
        /// <summary>
        /// Volatile because these flags may be set and read on different threads.
        /// </summary>
        public volatile bool Cancelada;
        public volatile bool Terminada;
        public string Situacao;
        /// <summary>
        /// The queue row showing this transfer; it is created lazily by AtualizarTransferencia and
        /// its Tag points back here.
        /// </summary>
        public ListViewItem Item;
        public bool Ok;
        public DateTime UltimaTela = DateTime.MinValue;
        public GrupoClip Grupo;                  // a leva a que pertence
    }

    // Janela de ARQUIVOS do cliente: navega pelas pastas dele e transfere.
    internal class FormArquivos : Form
    {
        private readonly JanelaRemota janela;
        private readonly ListView lista, filas;
        private readonly Label lblCaminho, lblDica;
        private readonly ImageList icones;
        /// <summary>
        /// The open remote path; an empty string means the Início root listing. It changes only
        /// when MostrarLista accepts a reply.
        /// </summary>
        private string atual = "";

        // Pasta do técnico onde se salvam os downloads, lembrada enquanto o programa estiver aberto.
        private static string ultimaPastaLocal;

        public FormArquivos(JanelaRemota janela)
        {
            this.janela = janela;
            Marca.Escalar(this);
            Text = "Arquivos  -  " + janela.Titulo;
            if (Marca.Icone != null) Icon = Marca.Icone;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 600);
            MinimumSize = new Size(600, 450);
            BackColor = Color.White;

            // Set only by the first window created; later windows keep whatever folder the last
            // confirmed download used.
            if (ultimaPastaLocal == null)
                ultimaPastaLocal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

            icones = new ImageList();
            icones.ImageSize = new Size(16, 16);
            icones.ColorDepth = ColorDepth.Depth32Bit;
            // The order fixes the image indexes 0 to 3 that ItemRemoto.Tipo selects, so a new Tipo
            // needs an icon at the matching position.
            icones.Images.Add(Icone(Color.White, Color.Gray, false));                                   // arquivo
            icones.Images.Add(Icone(Color.FromArgb(250, 205, 90), Color.FromArgb(200, 150, 30), true));  // pasta
            icones.Images.Add(Icone(Color.FromArgb(170, 175, 185), Color.DimGray, false));               // arquivo agrupado
            icones.Images.Add(Icone(Color.FromArgb(90, 150, 220), Color.FromArgb(40, 90, 160), true));   // pasta agrupada

            // ---------------- barra de cima: navegacao ----------------
            Panel topo = new Panel();
            topo.Dock = DockStyle.Top; topo.Height = 44;
            topo.BackColor = Color.FromArgb(240, 242, 245);

            Button bInicio = Marca.Botao("Início", Marca.Cinza, 70, 30);
            bInicio.Location = new Point(8, 7);
            bInicio.Click += delegate { Navegar(""); };

            Button bPai = Marca.Botao("↑ Acima", Marca.Cinza, 80, 30);
            bPai.Location = new Point(84, 7);
            // Acima returns "" once the path is at or above a drive root, so this falls back to
            // the Início listing.
            bPai.Click += delegate { Navegar(Acima(atual)); };

            Button bAtualizar = Marca.Botao("Atualizar", Marca.Cinza, 84, 30);
            bAtualizar.Location = new Point(170, 7);
            bAtualizar.Click += delegate { Navegar(atual); };

            lblCaminho = new Label();
            lblCaminho.Location = new Point(264, 7);
            lblCaminho.Size = new Size(480, 30);
            lblCaminho.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblCaminho.TextAlign = ContentAlignment.MiddleLeft;
            lblCaminho.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            lblCaminho.AutoEllipsis = true;

            topo.Controls.Add(bInicio);
            topo.Controls.Add(bPai);
            topo.Controls.Add(bAtualizar);
            topo.Controls.Add(lblCaminho);

            // ---------------- lista ----------------
            lista = new ListView();
            lista.View = View.Details;
            lista.FullRowSelect = true;
            lista.HideSelection = false;
            lista.SmallImageList = icones;
            lista.Font = new Font("Segoe UI", 10);
            lista.Columns.Add("Nome", 380);
            lista.Columns.Add("Tamanho", 110, HorizontalAlignment.Right);
            lista.Columns.Add("Modificado", 150);
            lista.Dock = DockStyle.Fill;
            lista.AllowDrop = true;
            lista.DoubleClick += delegate { Abrir(); };
            lista.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Backspace goes up one level, like the ↑ Acima button.
                if (e.KeyCode == Keys.Enter) Abrir();
                else if (e.KeyCode == Keys.Back) Navegar(Acima(atual));
            };

            // arrastar arquivos do seu PC pra cá -> vão pro cliente
            lista.DragEnter += delegate(object s, DragEventArgs e)
            {
                // Only Explorer-style file drops are accepted; any other dragged data gets no drop
                // effect.
                e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            };
            lista.DragDrop += delegate(object s, DragEventArgs e)
            {
                string[] arquivos = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Dropped items go to the folder open at drop time, whatever was selected.
                if (arquivos != null) EnviarParaCliente(arquivos);
            };

            // ---------------- barra de baixo: botões dos arquivos ----------------
            Panel baixo = new Panel();
            baixo.Dock = DockStyle.Bottom; baixo.Height = 76;

            Button bBaixar = Marca.Botao("↓  Baixar para meu computador", Marca.Verde, 250, 34);
            bBaixar.Location = new Point(8, 8);
            bBaixar.Click += delegate { BaixarSelecionados(); };

            Button bEnviar = Marca.Botao("↑  Enviar arquivos para esta pasta", Color.FromArgb(43, 94, 137), 260, 34);
            bEnviar.Location = new Point(266, 8);
            bEnviar.Click += delegate
            {
                using (OpenFileDialog df = new OpenFileDialog())
                {
                    df.Multiselect = true;
                    df.Title = "Arquivos para enviar ao cliente";
                    if (df.ShowDialog(this) == DialogResult.OK) EnviarParaCliente(df.FileNames);
                }
            };

            lblDica = new Label();
            lblDica.Location = new Point(10, 48);
            lblDica.Size = new Size(740, 22);
            lblDica.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblDica.ForeColor = Color.Gray;
            lblDica.Font = new Font("Segoe UI", 9);

            baixo.Controls.Add(bBaixar);
            baixo.Controls.Add(bEnviar);
            baixo.Controls.Add(lblDica);

            // ---------------- painel de transferências ----------------
            Panel fila = new Panel();
            fila.Dock = DockStyle.Bottom; fila.Height = 170;

            Label lblFilas = new Label();
            lblFilas.Text = "Transferências";
            lblFilas.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            lblFilas.Dock = DockStyle.Top; lblFilas.Height = 24;
            lblFilas.Padding = new Padding(6, 4, 0, 0);

            filas = new ListView();
            filas.View = View.Details;
            filas.FullRowSelect = true;
            filas.Font = new Font("Segoe UI", 9);
            filas.Columns.Add("Arquivo", 280);
            filas.Columns.Add("Sentido", 120);
            filas.Columns.Add("Progresso", 150);
            filas.Columns.Add("Situação", 190);
            filas.Dock = DockStyle.Fill;
            filas.DoubleClick += delegate { AbrirLocal(); };

            Panel botoesFila = new Panel();
            botoesFila.Dock = DockStyle.Right; botoesFila.Width = 130;

            Button bCancelar = Marca.Botao("Cancelar", Color.FromArgb(190, 60, 60), 116, 30);
            bCancelar.Location = new Point(8, 4);
            bCancelar.Click += delegate
            {
                // The form only forwards the cancel request; the row changes only when janela
                // reports back through AtualizarTransferencia.
                foreach (ListViewItem it in filas.SelectedItems) janela.Cancelar((Transferencia)it.Tag);
            };

            Button bMostrar = Marca.Botao("Mostrar arquivo", Marca.Cinza, 116, 30);
            bMostrar.Location = new Point(8, 40);
            bMostrar.Click += delegate { AbrirLocal(); };

            botoesFila.Controls.Add(bCancelar);
            botoesFila.Controls.Add(bMostrar);
            // Docked controls are laid out from the last one added back to the first. Here
            // lblFilas takes the top, botoesFila the right edge below it, and filas fills the
            // rest.
            fila.Controls.Add(filas);
            fila.Controls.Add(botoesFila);
            fila.Controls.Add(lblFilas);

            // Same rule: topo docks at the top, fila at the very bottom, baixo just above fila,
            // and lista, added first, fills the space between.
            Controls.Add(lista);
            Controls.Add(baixo);
            Controls.Add(fila);
            Controls.Add(topo);

            // The first root listing is requested only once the window is on screen, so the
            // constructor itself sends nothing.
            Shown += delegate { Navegar(""); };
        }

        /// <summary>
        /// Draws a 16x16 icon. A folder is a 6x3 tab over a 14x9 body; a file is a 10x14 sheet. The
        /// outlines use one less in each size because DrawRectangle covers width+1 by height+1
        /// pixels, so a 13x8 outline ends on the same pixel as the 14x9 fill.
        /// </summary>
        static Bitmap Icone(Color fundo, Color borda, bool pasta)
        {
            Bitmap b = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (SolidBrush sb = new SolidBrush(fundo)) using (Pen p = new Pen(borda))
                {
                    if (pasta)
                    {
                        g.FillRectangle(sb, 1, 3, 6, 3);
                        g.FillRectangle(sb, 1, 5, 14, 9);
                        g.DrawRectangle(p, 1, 5, 13, 8);
                    }
                    else
                    {
                        g.FillRectangle(sb, 3, 1, 10, 14);
                        g.DrawRectangle(p, 3, 1, 9, 13);
                    }
                }
            }
            return b;
        }

        /// <summary>
        /// Examples: "C:\Users\x" gives "C:\Users", and "C:\Users" gives "C:\". "C:\" trims to
        /// "C:", whose length is 2, so it gives "" and goes back to Início.
        /// </summary>
        static string Acima(string c)
        {
            if (c == "") return "";                       // já está na raiz ("Início")
            string p = Path.GetDirectoryName(c.TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(p) || c.TrimEnd('\\').Length <= 2) return "";
            return p;
        }

        // ---------------- navegação ----------------

        private void Navegar(string caminho)
        {
            // atual is left alone here, so a failed request keeps the previous folder as current.
            lblCaminho.Text = "Carregando...";
            janela.PedirLista(caminho);
        }

        public void MostrarLista(string caminho, string erro, List<ItemRemoto> itens)
        {
            // Only an empty string counts as success. Any other value, null included, shows the
            // warning and puts back the label for the folder that is still open.
            if (erro != "")
            {
                MessageBox.Show(this, erro, "Arquivos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lblCaminho.Text = atual == "" ? "Início" : atual;
                return;
            }

            atual = caminho;

            lblCaminho.Text = caminho == "" ? "Início  (computador do cliente)" : caminho;
            // At Início atual is "", and uploads pass that empty path to janela.EnviarArquivo. The
            // hint tells the user where the client places such files.
            lblDica.Text = caminho == ""
                ? "No Início, os arquivos enviados vão para a Área de Trabalho do cliente, na pasta \"Recebidos " + Config.Empresa + "\"."
                : "Dica: arraste arquivos do seu computador para a lista acima para enviá-los a esta pasta.";

            // BeginUpdate/EndUpdate wrap the refill so the list redraws once instead of once per
            // added row.
            lista.BeginUpdate();
            lista.Items.Clear();
            foreach (ItemRemoto it in itens)
            {
                string tam = it.Tipo == 0 ? Formato.Tamanho(it.Tamanho)
                           : it.Tipo == 2 ? Formato.Tamanho(it.Tamanho) + " livres"   // unidade
                           : "";
                // Data holds ticks; zero or negative leaves the column blank instead of showing a
                // year-1 date.
                string data = it.Data <= 0 ? "" : new DateTime(it.Data).ToString("dd/MM/yyyy HH:mm");
                ListViewItem li = new ListViewItem(new string[] { it.Nome, tam, data }, it.Tipo);
                li.Tag = it;
                lista.Items.Add(li);
            }
            lista.EndUpdate();
        }

        private void Abrir()
        {
            if (lista.SelectedItems.Count == 0) return;
            ItemRemoto it = (ItemRemoto)lista.SelectedItems[0].Tag;
            // Any Tipo other than 0, drives included, is opened as a location.
            if (it.Tipo == 0) BaixarSelecionados();     // duplo clique em arquivo = baixar
            else Navegar(it.Caminho);                   // duplo clique em pasta = entrar
        }

        // ---------------- baixar do cliente ----------------

        private void BaixarSelecionados()
        {
            // Folders and drives in the selection are dropped; only Tipo 0 entries are downloaded.
            List<ItemRemoto> arquivos = new List<ItemRemoto>();
            foreach (ListViewItem li in lista.SelectedItems)
            {
                ItemRemoto it = (ItemRemoto)li.Tag;
                if (it.Tipo == 0) arquivos.Add(it);
            }
            // Reached when nothing is selected or when the selection holds only folders.
            if (arquivos.Count == 0)
            {
                MessageBox.Show(this, "Selecione um ou mais arquivos (pastas não podem ser baixadas inteiras).");
                return;
            }

            using (FolderBrowserDialog fb = new FolderBrowserDialog())
            {
                fb.Description = "Onde salvar no seu computador?";
                fb.SelectedPath = ultimaPastaLocal;
                if (fb.ShowDialog(this) != DialogResult.OK) return;
                // Saved only after the dialog is confirmed, so cancelling keeps the earlier folder
                // for next time.
                ultimaPastaLocal = fb.SelectedPath;
                // Each file becomes its own request, all to the same local folder. The remote size
                // is passed along with the path and name.
                foreach (ItemRemoto it in arquivos)
                    janela.Baixar(it.Caminho, it.Nome, it.Tamanho, ultimaPastaLocal);
            }
        }

        // ---------------- enviar para o cliente ----------------

        private void EnviarParaCliente(string[] arquivos)
        {
            foreach (string p in arquivos)
            {
                // Each folder raises its own message box. A path that is neither a file nor a
                // folder is skipped without notice.
                if (Directory.Exists(p))
                    MessageBox.Show(this, "Pastas não podem ser enviadas inteiras. Envie os arquivos (ou compacte a pasta em .zip).");
                else if (File.Exists(p))
                    janela.EnviarArquivo(p, atual);
            }
        }

        // Chegou um arquivo na pasta que esta aberta: atualiza a lista sozinho.
        public void ArquivoChegou(string pasta)
        {
            // Only reloads when the arrival is in the folder now shown. The Início root is never
            // reloaded this way.
            if (pasta == atual && atual != "") Navegar(atual);
        }

        // ---------------- painel de transferências ----------------

        public void AtualizarTransferencia(Transferencia t)
        {
            // A row removed from filas has a null ListView, so a later update adds a new row for
            // it instead of editing a detached one.
            if (t.Item == null || t.Item.ListView == null)
            {
                t.Item = new ListViewItem(new string[] { t.Nome, "", "", "" });
                t.Item.Tag = t;
                // Newest rows go to the top of the queue.
                filas.Items.Insert(0, t.Item);
            }
            // Example: Feito 512 of Tamanho 2048 gives 25. With Tamanho 0 the bar reads 100 once
            // Ok is set, otherwise 0. Multiplying before dividing keeps the long arithmetic exact.
            int pct = t.Tamanho > 0 ? (int)(t.Feito * 100 / t.Tamanho) : (t.Ok ? 100 : 0);
            t.Item.SubItems[1].Text = t.Baixando ? "↓ Do cliente" : "↑ Para o cliente";
            t.Item.SubItems[2].Text = pct + "%  de " + Formato.Tamanho(t.Tamanho);
            t.Item.SubItems[3].Text = t.Situacao;
            // Finished rows turn green on success and red otherwise; running rows stay black.
            t.Item.ForeColor = t.Terminada
                ? (t.Ok ? Color.FromArgb(30, 130, 50) : Color.FromArgb(180, 40, 40))
                : Color.Black;
        }

        private void AbrirLocal()
        {
            if (filas.SelectedItems.Count == 0) return;
            Transferencia t = (Transferencia)filas.SelectedItems[0].Tag;
            // Only finished, successful downloads have a local file to show; uploads and failures
            // are ignored.
            if (!t.Baixando || !t.Ok) return;
            // explorer.exe /select opens the containing folder with the file highlighted. Any
            // failure to start it is swallowed.
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + t.CaminhoLocal + "\""); }
            catch { }
        }
    }
}
