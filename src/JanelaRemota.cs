/*
 * Runs one remote session from the technician's side. A background thread connects through Central
 * and answers the client's challenge with a response computed from the key. It then reads framed
 * messages and dispatches them to the screen control, monitor list, file browser, transfers and
 * clipboard. Every outgoing message goes through Enviar or EnviarDados under travaEnvio, so input
 * events, file chunks and clipboard data from different threads never interleave on the stream.
 * Controls are changed only through NaTela, which marshals to the form thread. Copied files travel
 * as groups of transfers, and the clipboard is filled or a paste is triggered only after the whole
 * group ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZalnoRel
{
    // Janela de uma sessão remota: a tela do cliente ocupa a janela, o teclado e o mouse do técnico vão para o cliente.
    class JanelaRemota : Form
    {
        readonly string id;
        readonly string nomeCliente;
        /// <summary>
        /// Used only in Sessao, as input to Protocolo.Resposta when answering the challenge.
        /// </summary>
        readonly byte[] chave;
        /// <summary>
        /// Queued on the form thread when the client answers the challenge with code 0 or 2; it may
        /// be null.
        /// </summary>
        readonly MethodInvoker senhaRecusada;

        // modo de exibição: 0 = original (100%), 1 = caber na janela, 2 = esticar
        static int modoExibicao = TelaRemota.REDUZIDO;

        readonly TelaRemota tela;
        readonly LinkLabel lblStatus;
        readonly Button btnReconectar;
        readonly Button btnFerramentas;
        readonly Button btnExibicao;
        readonly ToolStripMenuItem miCtrlAltDel;
        readonly ToolStripMenuItem miTaskmgr;
        readonly ToolStripMenuItem miArquivos;
        readonly ContextMenuStrip menuFerramentas = new ContextMenuStrip();
        readonly ContextMenuStrip menuExibicao = new ContextMenuStrip();
        /// <summary>
        /// Toggled from the menu on the form thread and read by the session thread, which re-sends
        /// it after every successful handshake.
        /// </summary>
        volatile bool altaQualidade;
        /// <summary>
        /// Reset on each connect and set again from the client's feature list (message 35); it
        /// controls whether the high-quality menu item is enabled.
        /// </summary>
        bool temQualidadeVideo;
        ToolStripMenuItem miAltaQualidade;
        volatile bool mostrarCursor; // envia a forma do cursor real do cliente
        readonly PainelRolagem painelTela;
        readonly ComboBox cmbMonitor;
        /// <summary>
        /// Guards con and every write to its stream; Enviar, EnviarDados, Fechar and the session
        /// thread all take it, so a message is never split by another writer.
        /// </summary>
        readonly object travaEnvio = new object();
        /// <summary>
        /// Keys currently held on the client, so SoltarTeclas can send a key-up for each when focus
        /// leaves or the window closes.
        /// </summary>
        readonly HashSet<int> teclas = new HashSet<int>();
        /// <summary>
        /// Keyed by the Id sent with each request; the client's replies carry that Id back and
        /// ArquivoRecebido looks it up here. Locked because entries are added on the form thread
        /// and read by the session thread.
        /// </summary>
        readonly Dictionary<int, Transferencia> transferencias = new Dictionary<int, Transferencia>();
        /// <summary>
        /// Incremented under the transferencias lock before use, so the first transfer gets Id 1
        /// and Ids are never reused within a window.
        /// </summary>
        int proximoId;

        /// <summary>
        /// File browser window; null until first opened, and possibly disposed after the user
        /// closes it, so every use checks both.
        /// </summary>
        FormArquivos arquivos;
        /// <summary>
        /// True while Monitores refills the combo box, so setting SelectedItem there does not send
        /// a monitor change back to the client.
        /// </summary>
        bool atualizandoMonitores;
        /// <summary>
        /// Set from the feature list; while false, clipboard polling and Colar do nothing.
        /// </summary>
        bool temClip;
        /// <summary>
        /// When true, file pastes use the client-side message path in PublicarArquivos; otherwise
        /// the paste is simulated with key events.
        /// </summary>
        bool temColarArquivos;
        /// <summary>
        /// Current connection, assigned only after the handshake succeeds; null means every send is
        /// dropped.
        /// </summary>
        Conexao con;
        /// <summary>
        /// Set at the start of closing so the session thread's exception on the disposed stream is
        /// not reported as a lost connection.
        /// </summary>
        volatile bool fechando;
        /// <summary>
        /// True only while the status text is the connected text; the status timer and update
        /// handler use it to decide whether to restore that text.
        /// </summary>
        bool conectado;
        /// <summary>
        /// A new group is stored here each time a different set of files is copied, and it is
        /// cleared when text is copied; GrupoAvancou publishes an upload group only if it is still
        /// the one held here.
        /// </summary>
        volatile GrupoClip envioClipAtual; // cópia atual (para reaproveitar ao apertar Ctrl+V várias vezes)
        readonly HashSet<string> vindosDoCliente = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // evita devolver o que veio do cliente
        /// <summary>
        /// Restores the normal status text after a temporary notice.
        /// </summary>
        readonly System.Windows.Forms.Timer timerStatus = new System.Windows.Forms.Timer();
        /// <summary>
        /// Polls the local clipboard twice a second; runs on the form thread, as clipboard access
        /// here requires.
        /// </summary>
        readonly System.Windows.Forms.Timer timerClip = new System.Windows.Forms.Timer();
        /// <summary>
        /// Last clipboard sequence number seen, valid only while seqClipLida is true.
        /// </summary>
        uint seqClip;
        /// <summary>
        /// False forces the next poll to read the clipboard even if the sequence number has not
        /// changed; cleared after a new feature list and after a failed read.
        /// </summary>
        bool seqClipLida;
        /// <summary>
        /// Last text exchanged in either direction, so the same text is not sent again, including
        /// text that just came from the client.
        /// </summary>
        string ultimoTextoEnviado;

        // título da janela: nome do cliente + ID formatado
        public string Id { get { return id; } }
        /// <summary>
        /// For a client named "Loja" this gives "Loja  -  ID " plus the formatted id and a fixed
        /// suffix; an empty name drops the first part and the separator.
        /// </summary>
        public string Titulo { get { return (nomeCliente != "" ? nomeCliente + "  -  " : "") + "ID " + Identidade.Formatar(id) + "   |   " + ProgramaTecnico.NomeProduto; } }

        // texto do estado quando está tudo certo (com o nome de quem está atendendo)
        static string TEXTO_CONECTADO { get { return "Conectado - " + (string.IsNullOrWhiteSpace(ProgramaTecnico.Nome) ? "Suporte" : ProgramaTecnico.Nome); } }

        /// <summary>
        /// Builds the top bar and the scrollable screen area, and wires the timers and form events;
        /// the connection itself starts only when the window is shown.
        /// </summary>
        public JanelaRemota(string id, string nome, byte[] chave, MethodInvoker senhaRecusada)
        {
            this.id = id;
            this.nomeCliente = nome;
            this.chave = chave;
            this.senhaRecusada = senhaRecusada;

            Text = Titulo;
            if (Marca.Icone != null) Icon = Marca.Icone;
            StartPosition = FormStartPosition.CenterScreen;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // At most 1280x820 but 40 pixels smaller than the primary working area in each
            // direction; a 1366x728 working area gives 1280x688.
            Size = new Size(Math.Min(1280, area.Width - 40), Math.Min(820, area.Height - 40));
            BackColor = Color.Black;

            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 34;
            top.BackColor = Marca.Barra;

            lblStatus = new LinkLabel();
            // Starts with no link; only MostrarEstadoNormal adds one, so LinkClicked can fire only
            // on the update notice.
            lblStatus.Links.Clear();
            lblStatus.LinkClicked += delegate { AtualizacaoTecnico.AbrirDownload(); };
            lblStatus.AutoEllipsis = true;
            lblStatus.Dock = DockStyle.Fill;
            lblStatus.Margin = Padding.Empty;
            lblStatus.ForeColor = Color.White;
            lblStatus.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblStatus.Padding = new Padding(10, 0, 0, 0);

            FlowLayoutPanel direita = new FlowLayoutPanel();
            direita.Dock = DockStyle.Right;
            direita.FlowDirection = FlowDirection.RightToLeft;
            direita.WrapContents = false;
            direita.AutoSize = true;
            direita.Padding = new Padding(0, 0, 4, 0);
            // Hidden until Status reports a disconnect with reconectar set.
            btnReconectar = Marca.Botao("Reconectar", Marca.Verde, 110, 28);
            btnReconectar.Margin = new Padding(4, 3, 0, 0);
            btnReconectar.Visible = false;
            btnReconectar.Click += delegate { Conectar(); };
            btnFerramentas = Marca.Botao("Ferramentas ▾", Color.FromArgb(90, 90, 100), 130, 28);
            btnFerramentas.Margin = new Padding(4, 3, 0, 0);
            // Shown only when the feature list reports files or tools.
            btnFerramentas.Visible = false;
            miCtrlAltDel = new ToolStripMenuItem("Ctrl + Alt + Del");
            miTaskmgr = new ToolStripMenuItem("Ger. Tarefas");
            miArquivos = new ToolStripMenuItem("Arquivos");
            // Each command is a single three-field message; focus goes back to the screen control
            // so keystrokes keep reaching the client. The notice is queued before sending, so the
            // client's answer (44) always shows after it.
            miCtrlAltDel.Click += delegate { Aviso("Solicitando Ctrl + Alt + Del no cliente...", false); Enviar(22, 0, 0); tela.Focus(); };
            miTaskmgr.Click += delegate { Aviso("Abrindo o Gerenciador de Tarefas no cliente...", false); Enviar(23, 0, 0); tela.Focus(); };
            miArquivos.Click += delegate { AbrirArquivos(); };
            menuFerramentas.Items.AddRange(new ToolStripItem[] { miCtrlAltDel, miTaskmgr, miArquivos });
            menuFerramentas.Closed += delegate { tela.Focus(); };
            btnFerramentas.Click += delegate { menuFerramentas.Show(btnFerramentas, new Point(0, btnFerramentas.Height)); };

            btnExibicao = Marca.Botao("Exibição ▾", Color.FromArgb(90, 90, 100), 110, 28);
            btnExibicao.Margin = new Padding(4, 3, 0, 0);
            ToolStripMenuItem miOriginal = new ToolStripMenuItem("Original (100%)");
            ToolStripMenuItem miReduzido = new ToolStripMenuItem("Reduzido (caber na janela)");
            ToolStripMenuItem miEsticado = new ToolStripMenuItem("Esticado (tela toda)");
            ToolStripMenuItem miCursor = new ToolStripMenuItem("Mostrar cursor remoto");
            miAltaQualidade = new ToolStripMenuItem("Alta qualidade (vídeo, tela toda)");
            miAltaQualidade.Enabled = false; // só liga com o cliente atualizado
            // Turning high quality on also switches to stretch mode, while turning it off leaves
            // the display mode unchanged; the new state is sent with message 25 either way.
            miAltaQualidade.Click += delegate { altaQualidade = !altaQualidade; if (altaQualidade) MudarExibicao(TelaRemota.ESTICADO); Enviar(25, altaQualidade ? 1 : 0, 0); tela.Focus(); };
            miOriginal.Click += delegate { MudarExibicao(TelaRemota.ORIGINAL); };
            miReduzido.Click += delegate { MudarExibicao(TelaRemota.REDUZIDO); };
            miEsticado.Click += delegate { MudarExibicao(TelaRemota.ESTICADO); };
            miCursor.Click += delegate { mostrarCursor = !mostrarCursor; Enviar(21, mostrarCursor ? 1 : 0, 0); Aviso(mostrarCursor ? "Cursor do cliente visível" : "Cursor do cliente escondido", false); tela.Focus(); };
            menuExibicao.Items.AddRange(new ToolStripItem[] { miOriginal, miReduzido, miEsticado, new ToolStripSeparator(), miAltaQualidade, new ToolStripSeparator(), miCursor });
            // Check marks are refreshed each time the menu opens. The mode is read from tela, and
            // the quality item is enabled only when the client reported support for it.
            menuExibicao.Opening += delegate
            {
                miOriginal.Checked = tela.Modo == TelaRemota.ORIGINAL;
                miReduzido.Checked = tela.Modo == TelaRemota.REDUZIDO;
                miEsticado.Checked = tela.Modo == TelaRemota.ESTICADO;
                miCursor.Checked = mostrarCursor;
                miAltaQualidade.Checked = altaQualidade;
                miAltaQualidade.Enabled = temQualidadeVideo;
            };
            menuExibicao.Closed += delegate { tela.Focus(); };
            btnExibicao.Click += delegate { menuExibicao.Show(btnExibicao, new Point(0, btnExibicao.Height)); };

            cmbMonitor = new ComboBox();
            cmbMonitor.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMonitor.Width = 250;
            cmbMonitor.Font = new Font("Segoe UI", 10);
            cmbMonitor.Margin = new Padding(4, 4, 0, 0);
            cmbMonitor.Visible = false;
            // Sends the chosen Indice with message 18; the "all monitors" entry carries -1.
            cmbMonitor.SelectedIndexChanged += delegate
            {
                if (atualizandoMonitores || cmbMonitor.SelectedItem == null) return;
                Enviar(18, ((ItemMonitor)cmbMonitor.SelectedItem).Indice, 0);
                tela.Focus();
            };
            
            Button btnFechar = Marca.Botao("Encerrar", Color.FromArgb(90, 90, 100), 85, 28);
            btnFechar.Margin = new Padding(4, 3, 0, 0);
            btnFechar.Click += delegate { Close(); };
            // With right-to-left flow, the first control added sits at the far right, so Encerrar
            // stays at the edge and the monitor list ends up leftmost.
            direita.Controls.Add(btnFechar);
            direita.Controls.Add(btnReconectar);
            direita.Controls.Add(btnFerramentas);
            direita.Controls.Add(btnExibicao);
            direita.Controls.Add(cmbMonitor);

            // Docking is applied to the last added control first, so direita takes its width on
            // the right before lblStatus fills the rest; the same order lets top claim its strip
            // before painelTela fills the window.
            top.Controls.Add(lblStatus);
            top.Controls.Add(direita);

            tela = new TelaRemota(this);
            tela.Modo = modoExibicao;
            tela.Dock = DockStyle.Fill;
            // painel com rolagem: no modo original a tela fica no tamanho real do cliente e aparece o que não cabe rolando
            painelTela = new PainelRolagem();
            painelTela.Dock = DockStyle.Fill;
            painelTela.BackColor = Color.Black;
            painelTela.AutoScroll = true;
            painelTela.Controls.Add(tela);
            // Only the original mode depends on the panel size; the other modes follow Dock.Fill.
            painelTela.Resize += delegate { if (tela.Modo == TelaRemota.ORIGINAL) AjustarTela(); };
            // When tela reports a new remote size, the layout is recomputed so the original mode
            // matches it.
            tela.TamanhoMudou = delegate { AjustarTela(); };
            Controls.Add(painelTela);
            Controls.Add(top);

            timerStatus.Interval = 9000;
            // A temporary notice lasts 9 seconds; afterwards the connected text returns only if
            // the session is still up, otherwise the disconnect text stays.
            timerStatus.Tick += delegate { timerStatus.Stop(); if (conectado) MostrarEstadoNormal(); };
            // A change in update availability redraws the normal status unless a temporary notice
            // is still counting down. The handler is detached on close so it no longer runs for
            // this window.
            Action atualizarAviso = delegate { NaTela(delegate { if (conectado && !timerStatus.Enabled) MostrarEstadoNormal(); }); };
            AtualizacaoTecnico.Alterou += atualizarAviso;
            FormClosed += delegate { AtualizacaoTecnico.Alterou -= atualizarAviso; };

            // observa a área de transferência e manda para o cliente o que for copiado aqui
            timerClip.Interval = 500;
            // Polling runs from creation, but VerificarClip returns at once until a connected
            // client has reported clipboard support.
            timerClip.Tick += delegate { VerificarClip(); };
            timerClip.Start();

            // Connects only once the window is visible, so status updates from the session thread
            // always have a handle to post to.
            Shown += delegate { Conectar(); tela.Focus(); };
            // Releases every held key on the client when the window loses focus; otherwise a key
            // pressed before switching away would stay down remotely.
            Deactivate += delegate { SoltarTeclas(); };
            FormClosing += delegate
            {
                // Order matters here. fechando goes first so the session thread stays silent, and
                // keys and message 17 are sent before Fechar disposes the connection. Enviar drops
                // anything sent once con is null.
                fechando = true;
                timerClip.Stop();
                SoltarTeclas();
                Enviar(17, 0, 0);
                Fechar();
                FalharTransferencias("Acesso encerrado.");
                if (arquivos != null && !arquivos.IsDisposed) arquivos.Close();
            };
        }

        // roda no thread certo (o do formulário) para mexer nos controles com segurança
        void NaTela(MethodInvoker m)
        {
            // BeginInvoke queues the delegate without waiting, so the session and sending threads
            // never block on the UI. If the window has no handle yet or is already disposed, the
            // update is dropped.
            try
            {
                if (IsHandleCreated && !IsDisposed) BeginInvoke(m);
            }
            catch { }
        }

        // troca o modo de exibição (e guarda para as próximas janelas)
        void MudarExibicao(int modo)
        {
            // The static field makes the chosen mode the starting mode of the next window opened
            // in this process.
            modoExibicao = modo;
            tela.Modo = modo;
            AjustarTela();
            tela.Focus();
        }

        // no modo original, dimensiona a tela pelo tamanho da tela do cliente dentro do painel com rolagem; nos outros, ocupa o painel
        void AjustarTela()
        {
            // Worked example: with a 1000x700 panel and a 1920x1080 remote screen, both scroll
            // bars are needed and tela becomes 1920x1080. With an 800x600 remote screen, no bars
            // are needed and tela grows to 1000x700, so it still covers the panel.
            painelTela.SuspendLayout();
            if (tela.Modo == TelaRemota.ORIGINAL && tela.LarguraRemota > 0)
            {
                tela.Dock = DockStyle.None;
                Size area = painelTela.ClientSize;
                int larguraRemota = tela.LarguraRemota, alturaRemota = tela.AlturaRemota;
                // se a tela é maior que a área visível, rola
                bool vert = alturaRemota > area.Height;
                // The usable width shrinks if a vertical bar is present. A horizontal bar can in
                // turn make the vertical one necessary, which the next line checks.
                bool horiz = larguraRemota > area.Width - (vert ? SystemInformation.VerticalScrollBarWidth : 0);
                if (horiz && !vert) vert = alturaRemota > area.Height - SystemInformation.HorizontalScrollBarHeight;
                int larguraVisivel = area.Width - (vert ? SystemInformation.VerticalScrollBarWidth : 0);
                int alturaVisivel = area.Height - (horiz ? SystemInformation.HorizontalScrollBarHeight : 0);
                // AutoScrollPosition is negative when scrolled, which is the location a child has
                // at that offset, so the current scroll is kept after resizing.
                tela.Location = new Point(painelTela.AutoScrollPosition.X, painelTela.AutoScrollPosition.Y); // preserva onde o usuário rolou
                // Never smaller than the visible area, so a small remote screen is still drawn
                // over the whole panel.
                tela.Size = new Size(Math.Max(larguraRemota, larguraVisivel), Math.Max(alturaRemota, alturaVisivel));
            }
            else
            {
                // Fill modes have nothing to scroll, so the offset is reset before docking.
                painelTela.AutoScrollPosition = Point.Empty;
                tela.Dock = DockStyle.Fill;
            }
            painelTela.ResumeLayout();
            tela.Invalidate();
        }

        // estado normal de conexão (e aviso de nova versão do programa, se tiver)
        void MostrarEstadoNormal()
        {
            // Also used as the fallback after notices; it always rebuilds the text and link from
            // scratch.
            lblStatus.Links.Clear();
            lblStatus.Text = TEXTO_CONECTADO;
            lblStatus.ForeColor = Color.FromArgb(150, 240, 165);
            if (AtualizacaoTecnico.Disponivel)
            {
                // For the text "Conectado - Suporte" (19 characters), the link starts at 22, just
                // after the three characters of " | ".
                int ini = lblStatus.Text.Length + 3; // depois do " | "
                lblStatus.Text += " | NOVA VERSÃO DISPONÍVEL";
                lblStatus.LinkColor = Color.FromArgb(255, 215, 100);
                lblStatus.ActiveLinkColor = Color.White;
                lblStatus.VisitedLinkColor = lblStatus.LinkColor;
                lblStatus.Links.Add(ini, "NOVA VERSÃO DISPONÍVEL".Length);
            }
        }

        // aviso temporário na faixa de título (mostra permissões recusadas, erros de arquivo etc.)
        void Aviso(string texto, bool erro)
        {
            NaTela(delegate
            {
                lblStatus.Links.Clear();
                lblStatus.Text = texto;
                lblStatus.ForeColor = erro ? Color.FromArgb(255, 200, 120) : Color.FromArgb(140, 210, 255);
                // Restarting the timer gives each new notice its full 9 seconds, even if another
                // notice was showing.
                timerStatus.Stop();
                timerStatus.Start();
            });
        }

        void Status(string texto, Color cor, bool reconectar)
        {
            // The session counts as connected only when the text equals TEXTO_CONECTADO, which
            // only the end of the handshake passes. It is set before marshalling, so the timer and
            // update handlers already see the new value.
            conectado = texto == TEXTO_CONECTADO;
            NaTela(delegate
            {
                timerStatus.Stop();
                lblStatus.Links.Clear();
                lblStatus.Text = texto;
                lblStatus.ForeColor = cor;
                if (conectado) MostrarEstadoNormal();
                // Offering reconnect means the session is gone, so tools and the monitor list are
                // hidden until the next feature list and monitor list arrive.
                btnReconectar.Visible = reconectar;
                if (reconectar)
                {
                    btnFerramentas.Visible = false;
                    cmbMonitor.Visible = false;
                }
            });
        }

        /// <summary>
        /// Runs on the form thread. Disposing any previous connection makes its session thread fail
        /// out, and a new background thread then runs Sessao.
        /// </summary>
        void Conectar()
        {
            Fechar();
            btnReconectar.Visible = false;
            new Thread(Sessao) { IsBackground = true }.Start();
        }

        void Fechar()
        {
            lock (travaEnvio)
            {
                if (con != null) con.Dispose();
                con = null;
            }
        }

        /// <summary>
        /// Handshake first, then a read loop that ends only by exception; every outcome passes
        /// through the catch and the finally.
        /// </summary>
        void Sessao()
        {
            Conexao c = null;
            try
            {
                Status("Chamando o cliente... (se for acesso na hora, ele precisa clicar em Permitir)", Color.White, false);
                c = Central.Conectar(id);
                Stream s = c.Fluxo;
                // A 30-second read timeout on each read, so a silent client ends the session with
                // an IOException.
                s.ReadTimeout = 30000;
                // recebe o desafio: assinatura de 4 bytes seguida de 16 bytes
                byte[] desafio = new byte[20];
                // The challenge is 20 bytes: a 4-byte signature that must equal
                // Protocolo.Assinatura, then 16 bytes that are fed to Protocolo.Resposta.
                Protocolo.LerExato(s, desafio, 0, 20);
                for (int a = 0; a < 4; a++) if (desafio[a] != Protocolo.Assinatura[a]) throw new Exception("Resposta inválida do cliente.");
                byte[] seg = new byte[16];
                Array.Copy(desafio, 4, seg, 0, 16);
                byte[] aut = Protocolo.Resposta(chave, seg); // prova de que sabe a senha, sem mandá-la
                s.Write(aut, 0, aut.Length);
                s.Flush();
                // Code 1 accepts the response. Codes 0 and 2 reject it, and 2 also means the
                // client is refusing new attempts for five minutes. Any other value, including -1
                // at end of stream, becomes the generic lost-connection message.
                int cod = s.ReadByte();
                if (cod == 0 || cod == 2)
                {
                    // Queued on the form thread; failures to queue are ignored because the
                    // exception below ends the session anyway.
                    if (senhaRecusada != null) { try { BeginInvoke(senhaRecusada); } catch { } }
                    Central.Evento(id, "senha_incorreta", cod == 2 ? "Cliente bloqueou acessos por 5 minutos" : "");
                    throw new Exception(cod == 2 ? "Senha incorreta. Por segurança, o cliente bloqueou novos acessos por 5 minutos." : "Senha incorreta.");
                }
                if (cod != 1) throw new IOException();
                // The connection is published only after authentication, so nothing Enviar sends
                // can reach an unauthenticated stream.
                lock (travaEnvio) { con = c; }
                // Display preferences chosen before or during a previous session are sent again on
                // every connect.
                Enviar(21, mostrarCursor ? 1 : 0, 0);
                Enviar(25, altaQualidade ? 1 : 0, 0);
                s.ReadTimeout = 30000;
                // Capabilities are off until this client's feature list (message 35) arrives, so
                // clipboard polling stays idle until then.
                temClip = temColarArquivos = temQualidadeVideo = false;
                Status(TEXTO_CONECTADO, Color.FromArgb(150, 240, 165), false);

                // Each frame is a type byte, a length read by Protocolo.LerInt, then that many
                // body bytes. Unknown types are read fully and ignored, which keeps the stream
                // aligned.
                while (true)
                {
                    int tipo = s.ReadByte();
                    if (tipo < 0) throw new IOException();
                    int comp = Protocolo.LerInt(s);
                    // Negative lengths or lengths above 64 MiB are treated as a broken stream
                    // rather than allocated.
                    if (comp < 0 || comp > 64 * 1024 * 1024) throw new IOException();
                    byte[] corpo = new byte[comp];
                    Protocolo.LerExato(s, corpo, 0, comp);
                    switch (tipo)
                    {
                        // Both screen messages carry two 32-bit ints at offsets 0 and 4; for 31,
                        // the data passed on to tela starts at offset 16.
                        case 30: tela.Iniciar(BitConverter.ToInt32(corpo, 0), BitConverter.ToInt32(corpo, 4)); break;
                        case 31: tela.Aplicar(BitConverter.ToInt32(corpo, 0), BitConverter.ToInt32(corpo, 4), corpo, 16); break;
                        // The client's error text ends the session and is shown in the disconnect
                        // status.
                        case 33: throw new Exception(Encoding.UTF8.GetString(corpo));
                        // A leading int of 0 shows the text as a normal notice; any other value
                        // shows it in the error colour.
                        case 44: Leitor alt = new Leitor(corpo); bool ok = alt.Int() == 0; Aviso(alt.Texto(), !ok); break;
                        case 35:
                            {
                                // Features are found by substring search in a single text.
                                string funcoes = new Leitor(corpo).Texto();
                                bool temArquivos = funcoes.Contains("arquivos");
                                bool temFerramentas = funcoes.Contains("ferramentas");
                                temClip = funcoes.Contains("clipboard");
                                temColarArquivos = funcoes.Contains("colar_arquivos");
                                temQualidadeVideo = funcoes.Contains("qualidade_video");
                                NaTela(delegate
                                {
                                    miArquivos.Enabled = temArquivos;
                                    miTaskmgr.Enabled = temFerramentas;
                                    miCtrlAltDel.Enabled = temFerramentas;
                                    btnFerramentas.Visible = temArquivos || temFerramentas;
                                    // A new session may have a different client, so the current
                                    // clipboard is offered again and the last-sent text is
                                    // forgotten.
                                    seqClipLida = false;
                                    ultimoTextoEnviado = null;
                                    VerificarClip();
                                });
                                break;
                            }
                        case 34: Monitores(new Leitor(corpo)); break;
                        case 36: Lista(new Leitor(corpo)); break;
                        case 42: TextoDoCliente(new Leitor(corpo).Texto()); break;
                        case 43: ArquivosDoCliente(new Leitor(corpo)); break;
                        // File transfer replies (37 to 40) share one handler, keyed by the
                        // transfer Id in the body.
                        case 37: case 38: case 39: case 40: ArquivoRecebido(tipo, new Leitor(corpo)); break;
                    }
                }
            }
            catch (Exception e)
            {
                if (!fechando)
                {
                    string msg = e.Message;
                    // Stream, socket and disposed-connection errors, and exceptions without a
                    // message, all show the generic lost-connection text; other errors, such as a
                    // wrong password or message 33, show their own text.
                    if (e is IOException || e is ObjectDisposedException || e is SocketException || msg == "") msg = "Conexão perdida com o cliente.";
                    Status("Desconectado  -  " + msg, Color.FromArgb(255, 160, 160), true);
                    FalharTransferencias("Conexão perdida.");
                }
            }
            finally
            {
                // Clears con only if it still holds this session's connection, so a newer session
                // started by Conectar is not undone.
                lock (travaEnvio) { if (con == c) con = null; }
                if (c != null) c.Dispose();
            }
        }

        /// <summary>
        /// Body: monitor count, current index, then per monitor four ints and a byte. Only the
        /// third and fourth ints (shown as WxH) and the primary flag (byte value 1) are used.
        /// </summary>
        void Monitores(Leitor l)
        {
            int n = l.Int();
            int atual = l.Int();
            List<ItemMonitor> itens = new List<ItemMonitor>();
            for (int i = 0; i < n; i++)
            {
                l.Int(); l.Int(); int w = l.Int(); int h = l.Int(); bool prim = l.Byte() == 1;
                ItemMonitor m = new ItemMonitor();
                m.Indice = i;
                m.Texto = "Monitor " + (i + 1) + (prim ? " (principal)" : "") + "  " + w + "x" + h;
                itens.Add(m);
            }
            if (n > 1)
            {
                ItemMonitor t = new ItemMonitor();
                t.Indice = -1;
                t.Texto = "Todos os monitores";
                itens.Add(t);
            }
            NaTela(delegate
            {
                atualizandoMonitores = true;
                cmbMonitor.Items.Clear();
                foreach (ItemMonitor m in itens)
                {
                    cmbMonitor.Items.Add(m);
                    if (m.Indice == atual) cmbMonitor.SelectedItem = m;
                }
                // A single monitor needs no choice, so the list is hidden.
                cmbMonitor.Visible = n > 1;
                atualizandoMonitores = false;
            });
        }

        /// <summary>
        /// The message is built outside the lock. When not connected it does nothing, and write
        /// errors are swallowed; a broken stream is detected by the session thread's read.
        /// </summary>
        public void Enviar(byte tipo, int a, int b)
        {
            byte[] msg = Protocolo.Entrada(tipo, a, b);
            lock (travaEnvio)
            {
                if (con == null) return;
                try { con.Fluxo.Write(msg, 0, msg.Length); con.Fluxo.Flush(); } catch { }
            }
        }

        /// <summary>
        /// A message 19 header carrying the payload length and subtipo, followed by the payload,
        /// written under one lock so nothing can land between them. Returns false when not
        /// connected or when the write fails, and callers use that to fail or drop work.
        /// </summary>
        public bool EnviarDados(int subtipo, byte[] dados)
        {
            byte[] msg = Protocolo.Entrada(19, dados.Length, subtipo);
            lock (travaEnvio)
            {
                if (con == null) return false;
                try { con.Fluxo.Write(msg, 0, msg.Length); con.Fluxo.Write(dados, 0, dados.Length); con.Fluxo.Flush(); return true; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Every key-down is recorded so a matching key-up can be forced later.
        /// </summary>
        public void TeclaDown(int vk) { teclas.Add(vk); Enviar(14, vk, 0); }
        public void TeclaUp(int vk) { teclas.Remove(vk); Enviar(15, vk, 0); }
        /// <summary>
        /// Sends key-up for every key still recorded, then forgets them all.
        /// </summary>
        public void SoltarTeclas() { foreach (int vk in teclas) Enviar(15, vk, 0); teclas.Clear(); }

        void AbrirArquivos()
        {
            if (arquivos == null || arquivos.IsDisposed)
            {
                arquivos = new FormArquivos(this);
                arquivos.Show(this);
                // A newly opened browser is given every known transfer, including those started
                // while it was closed.
                lock (transferencias) { foreach (Transferencia t in transferencias.Values) arquivos.AtualizarTransferencia(t); }
            }
            else
            {
                if (arquivos.WindowState == FormWindowState.Minimized) arquivos.WindowState = FormWindowState.Normal;
                arquivos.Activate();
            }
        }

        /// <summary>
        /// Subtype 1 carries the path; the answer comes back as message 36 and is handled by Lista.
        /// </summary>
        public void PedirLista(string caminho)
        {
            EnviarDados(1, new Escritor().Texto(caminho).Pronto());
        }

        /// <summary>
        /// Body: path, error text, item count, then per item a type byte, name, path, size and
        /// date. Runs on the session thread and hands the list to the browser only if it is open.
        /// </summary>
        void Lista(Leitor l)
        {
            string caminho = l.Texto(), erro = l.Texto();
            int qtd = l.Int();
            List<ItemRemoto> itens = new List<ItemRemoto>();
            for (int i = 0; i < qtd; i++)
            {
                ItemRemoto it = new ItemRemoto();
                it.Tipo = l.Byte(); it.Nome = l.Texto(); it.Caminho = l.Texto(); it.Tamanho = l.Long(); it.Data = l.Long();
                itens.Add(it);
            }
            NaTela(delegate { if (arquivos != null && !arquivos.IsDisposed) arquivos.MostrarLista(caminho, erro, itens); });
        }

        // Baixar um arquivo do cliente para uma pasta deste computador
        public void Baixar(string caminhoRemoto, string nome, long tamanho, string pastaLocal)
        {
            Baixar(caminhoRemoto, nome, tamanho, pastaLocal, null);
        }

        /// <summary>
        /// Runs on the form thread. A non-null grupo means the download is part of a clipboard copy
        /// and reports errors as notices instead of dialogs.
        /// </summary>
        void Baixar(string caminhoRemoto, string nome, long tamanho, string pastaLocal, GrupoClip grupo)
        {
            Transferencia t = new Transferencia();
            t.Grupo = grupo;
            t.Baixando = true;
            t.Nome = nome;
            t.CaminhoRemoto = caminhoRemoto;
            t.Tamanho = tamanho;
            // Picks a name that clashes neither with an existing file nor with another partial
            // download. Only the name's last part is used, so it stays inside pastaLocal.
            t.CaminhoLocal = NomeLivre(Path.Combine(pastaLocal, Path.GetFileName(nome)));
            t.Situacao = "Aguardando...";
            // Data goes to the ".parcial" file, which is renamed only when the client signals the
            // end (message 39).
            try { t.F = new FileStream(t.CaminhoLocal + ".parcial", FileMode.Create, FileAccess.Write, FileShare.None); }
            catch (Exception e) { if (grupo != null) { Aviso("Não foi possível copiar: " + e.Message, true); GrupoAvancou(t); } else MessageBox.Show(this, "Não foi possível criar o arquivo no seu computador:\n" + e.Message); return; }
            lock (transferencias) { t.Id = ++proximoId; transferencias[t.Id] = t; }
            Mostrar(t);
            // Subtype 2 asks for the file by Id and remote path. If it cannot be sent, the
            // transfer ends at once and Terminar removes the partial file.
            if (!EnviarDados(2, new Escritor().Int(t.Id).Texto(caminhoRemoto).Pronto())) Terminar(t, "Erro: sem conexão.", false);
        }

        // Enviar um arquivo seu para a pasta que o cliente está olhando
        public void EnviarArquivo(string caminhoLocal, string pastaRemota)
        {
            EnviarArquivo(caminhoLocal, pastaRemota, null);
        }

        /// <summary>
        /// Reading and sending run on a background thread. The remote folder can be "?colar" for
        /// clipboard pastes, and completion arrives later as message 40.
        /// </summary>
        void EnviarArquivo(string caminhoLocal, string pastaRemota, GrupoClip grupo)
        {
            Transferencia t = new Transferencia();
            t.Grupo = grupo;
            t.Baixando = false;
            t.Nome = Path.GetFileName(caminhoLocal);
            t.CaminhoLocal = caminhoLocal;
            t.PastaRemota = pastaRemota;
            t.Situacao = "Enviando...";
            // Size is for display only and stays 0 if the file cannot be inspected; the announced
            // length below is read from the open stream.
            try { t.Tamanho = new FileInfo(caminhoLocal).Length; } catch { }
            lock (transferencias) { t.Id = ++proximoId; transferencias[t.Id] = t; }
            Mostrar(t);
            new Thread(delegate()
            {
                // Subtype 3 announces Id, folder, name and length, subtype 4 carries Id plus up to
                // 64 KiB of data, and subtype 5 marks the end.
                try
                {
                    using (FileStream f = new FileStream(caminhoLocal, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        if (!EnviarDados(3, new Escritor().Int(t.Id).Texto(pastaRemota).Texto(t.Nome).Long(f.Length).Pronto()))
                            throw new IOException("sem conexão");
                        byte[] buf = new byte[64 * 1024];
                        int n;
                        DateTime ts = DateTime.MinValue;
                        while ((n = f.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Cancellation is checked before each chunk; the client is told with
                            // subtype 6 and nothing further is reported here, since Cancelar
                            // already ended the transfer.
                            if (t.Cancelada) { EnviarDados(6, new Escritor().Int(t.Id).Pronto()); return; }
                            if (!EnviarDados(4, new Escritor().Int(t.Id).Bytes(buf, 0, n).Pronto())) throw new IOException("sem conexão");
                            t.Feito += n;
                            // Progress is redrawn at most every 250 ms to avoid flooding the form
                            // thread.
                            if ((DateTime.Now - ts).TotalMilliseconds > 250) { ts = DateTime.Now; Mostrar(t); }
                        }
                        t.Situacao = "Finalizando...";
                        Mostrar(t);
                        EnviarDados(5, new Escritor().Int(t.Id).Pronto());
                    }
                }
                catch (Exception e) { if (!t.Cancelada) Terminar(t, "Erro: " + e.Message, false); }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// For downloads, the client is told to stop with subtype 6. Uploads stop at the next chunk
        /// in their sending thread, which sends that message itself.
        /// </summary>
        public void Cancelar(Transferencia t)
        {
            if (t.Terminada) return;
            t.Cancelada = true;
            if (t.Baixando) EnviarDados(6, new Escritor().Int(t.Id).Pronto());
            Terminar(t, "Cancelado", false);
        }

        void ArquivoRecebido(int tipo, Leitor l)
        {
            int num = l.Int();
            Transferencia t;
            lock (transferencias) { transferencias.TryGetValue(num, out t); }
            // Late messages for unknown or already finished transfers, such as chunks after a
            // cancel, are ignored.
            if (t == null || t.Terminada) return;
            if (tipo == 37)
            {
                // Message 37 starts a download with the real size and an error text; a non-empty
                // error ends the transfer.
                t.Tamanho = l.Long();
                string erro = l.Texto();
                if (erro != "") { Terminar(t, "Erro: " + erro, false); return; }
                t.Situacao = "Baixando...";
                Mostrar(t);
            }
            else if (tipo == 38)
            {
                // Message 38: everything after the Id is file data. If the write fails, the
                // transfer is cancelled, which also tells the client, and the error text then
                // replaces "Cancelado".
                try { t.F.Write(l.Dados, l.Posicao, l.Restante); }
                catch (Exception e) { Cancelar(t); t.Situacao = "Erro: " + e.Message; Mostrar(t); return; }
                t.Feito += l.Restante;
                if ((DateTime.Now - t.UltimaTela).TotalMilliseconds > 250) { t.UltimaTela = DateTime.Now; Mostrar(t); }
            }
            else if (tipo == 39)
            {
                try
                {
                    // Message 39 ends the download. If a file with the final name appeared
                    // meanwhile, another free name is chosen before the rename.
                    t.F.Close();
                    string parcial = t.CaminhoLocal + ".parcial";
                    if (File.Exists(t.CaminhoLocal)) t.CaminhoLocal = NomeLivre(t.CaminhoLocal);
                    File.Move(parcial, t.CaminhoLocal);
                    Terminar(t, "Concluído", true);
                    Central.Evento(id, "arquivo_baixado", (t.Grupo != null ? "(copiar/colar) " : "") + t.CaminhoRemoto + "  (" + Formato.Tamanho(t.Tamanho) + ")");
                }
                catch (Exception e) { Terminar(t, "Erro: " + e.Message, false); }
            }
            else if (tipo == 40)
            {
                // Message 40 ends an upload with an error text and the path where the client saved
                // it. That path is kept, because PublicarArquivos sends it back for pasting.
                string erro = l.Texto();
                string caminhoSalvo = l.Texto();
                if (erro != "") { Terminar(t, "Erro: " + erro, false); return; }
                t.CaminhoRemoto = caminhoSalvo;
                Terminar(t, "Concluído", true);
                Central.Evento(id, "arquivo_enviado", (t.Grupo != null ? "(copiar/colar) " + t.Nome : caminhoSalvo) + "  (" + Formato.Tamanho(t.Tamanho) + ")");
                // Lets the browser refresh if it is showing the folder that just received a file.
                NaTela(delegate { if (arquivos != null && !arquivos.IsDisposed) arquivos.ArquivoChegou(t.PastaRemota); });
            }
        }

        /// <summary>
        /// Called from several threads. The Terminada flag makes repeated calls harmless, so each
        /// transfer is counted at most once in its group.
        /// </summary>
        void Terminar(Transferencia t, string situacao, bool ok)
        {
            lock (t) { if (t.Terminada) return; t.Terminada = true; }
            t.Ok = ok;
            t.Situacao = situacao;
            // Success forces the progress to the full size even if the last redraw was skipped by
            // the 250 ms throttle.
            if (ok) t.Feito = t.Tamanho;
            if (t.Baixando && t.F != null)
            {
                try { t.F.Close(); } catch { }
                // A failed or cancelled download leaves no partial file behind.
                if (!ok) { try { File.Delete(t.CaminhoLocal + ".parcial"); } catch { } }
            }
            Mostrar(t);
            if (t.Grupo != null) GrupoAvancou(t);
        }

        /// <summary>
        /// Empty text is ignored. Recording it in ultimoTextoEnviado stops the next clipboard poll
        /// from sending the same text straight back.
        /// </summary>
        void TextoDoCliente(string texto)
        {
            if (texto == "") return;
            NaTela(delegate
            {
                try { AreaWindows.PorTexto(texto); ultimoTextoEnviado = texto; Aviso("Texto copiado do cliente  -  já pode colar no seu computador (Ctrl+V)", false); }
                catch (Exception e) { Aviso("Não foi possível usar a área de transferência: " + e.Message, true); }
            });
        }

        /// <summary>
        /// Body: file count, then path and size per file, then a folder count. Folders are never
        /// transferred, only reported.
        /// </summary>
        void ArquivosDoCliente(Leitor l)
        {
            int n = l.Int();
            List<string> caminhos = new List<string>();
            List<long> tamanhos = new List<long>();
            long total = 0;
            for (int i = 0; i < n; i++)
            {
                caminhos.Add(l.Texto());
                tamanhos.Add(l.Long());
                total += tamanhos[i];
            }
            int pastas = l.Int();
            if (n == 0)
            {
                if (pastas > 0) Aviso("Pastas não vêm pelo copiar e colar: compacte em .zip ou use o botão Arquivos.", true);
                return;
            }
            // Copies over 500 MiB in total are refused with a notice pointing to the file browser.
            if (total > 500 * 1024 * 1024)
            {
                Aviso("Arquivos copiados no cliente são grandes (" + Formato.Tamanho(total) + "): use o botão Arquivos.", true);
                return;
            }
            // Each copy gets its own timestamped folder, so files from different copies never
            // clash.
            string pasta = Path.Combine(ProgramaTecnico.PastaCopiados, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            try { Directory.CreateDirectory(pasta); }
            catch (Exception e) { Aviso("Não foi possível copiar: " + e.Message, true); return; }
            GrupoClip g = new GrupoClip();
            g.Total = n;
            g.Baixando = true;
            Aviso("Trazendo " + (n == 1 ? "o arquivo copiado" : n + " arquivos copiados") + " no cliente (" + Formato.Tamanho(total) + ")..." + (pastas > 0 ? "  (pastas ficam de fora)" : ""), false);
            for (int i = 0; i < n; i++)
            {
                // Takes the text after the last slash or backslash, so "C:\dados\a.txt" becomes
                // "a.txt".
                string nome = caminhos[i].Substring(caminhos[i].LastIndexOfAny(new char[] { '\\', '/' }) + 1);
                string remoto = caminhos[i];
                long tam = tamanhos[i];
                // Each iteration captures its own locals; Baixar runs on the form thread, where it
                // may show notices.
                NaTela(delegate { Baixar(remoto, nome, tam, pasta, g); });
            }
        }

        /// <summary>
        /// Runs on the form thread every 500 ms. The clipboard sequence number lets unchanged
        /// contents be skipped without reading them.
        /// </summary>
        void VerificarClip()
        {
            if (!temClip || fechando) return;
            lock (travaEnvio) { if (con == null) return; }
            try
            {
                uint seq = Nativo.GetClipboardSequenceNumber();
                if (seqClipLida && seq == seqClip) return;
                seqClip = seq;
                seqClipLida = true;
                // Files are sent without triggering a paste on the client (Colar(false)).
                if (AreaWindows.TemArquivos())
                {
                    Colar(false);
                    return;
                }
                if (!AreaWindows.TemTexto()) return;
                // Copying text ends the current file group, so copying the same files again
                // afterwards starts a new upload.
                envioClipAtual = null;
                string texto = AreaWindows.Texto();
                if (string.IsNullOrEmpty(texto)) return;
                // Text is cut to 300000 characters; the cut text is what gets compared and
                // remembered.
                if (texto.Length > 300000) texto = texto.Substring(0, 300000);
                if (texto == ultimoTextoEnviado) return;
                if (EnviarDados(7, new Escritor().Texto(texto).Pronto())) ultimoTextoEnviado = texto;
            }
            catch { seqClipLida = false; }
        }

        /// <summary>
        /// Returns true when files were handled (sent, still sending, or skipped because they are
        /// folders), and false for text, for files that all came from the client, or on any error.
        /// With colarAoConcluir, the client is asked to paste once the files arrive.
        /// </summary>
        public bool Colar(bool colarAoConcluir = true)
        {
            if (!temClip) return false;
            try
            {
                List<string> arquivos = new List<string>();
                int pastas = 0;
                if (AreaWindows.TemArquivos())
                {
                    foreach (string c in AreaWindows.Arquivos())
                    {
                        // Only existing files are sent; existing folders are only counted, and
                        // other paths are dropped.
                        if (File.Exists(c)) arquivos.Add(c);
                        else if (Directory.Exists(c)) pastas++;
                    }
                }
                if (arquivos.Count > 0)
                {
                    // Files placed on the clipboard by GrupoAvancou after a download from the
                    // client are not sent back.
                    bool todosDoCliente = true;
                    foreach (string f in arquivos) if (!vindosDoCliente.Contains(f)) todosDoCliente = false;
                    if (todosDoCliente) return false; // são os que vieram do cliente: mandar de volta não serve
                    string assinatura = string.Join("|", arquivos.ToArray());
                    GrupoClip atual = envioClipAtual;
                    // The same file list, joined with "|", means the same copy. A second Ctrl+V
                    // only marks that a paste is wanted while the upload runs, or publishes again
                    // if it has finished.
                    if (atual != null && atual.Assinatura == assinatura)
                    {
                        // The group lock matches GrupoAvancou, so a paste request and the last
                        // completion cannot miss each other.
                        lock (atual) { atual.ColarAoConcluir |= colarAoConcluir; if (atual.Feitos < atual.Total) return true; }
                        if (colarAoConcluir) PublicarArquivos(atual);
                        return true;
                    }
                    GrupoClip g = new GrupoClip();
                    g.Assinatura = assinatura;
                    g.ColarAoConcluir = colarAoConcluir;
                    envioClipAtual = g;
                    // Subtype 10 with an empty body goes out first, only when the client supports
                    // colar_arquivos.
                    if (temColarArquivos) EnviarDados(10, new byte[0]);
                    g.Total = arquivos.Count;
                    g.Baixando = false;
                    Aviso("Enviando " + (arquivos.Count == 1 ? "o arquivo" : arquivos.Count + " arquivos") + " para colar no cliente..." + (pastas > 0 ? "  (pastas ficam de fora)" : ""), false);
                    // Each file becomes a separate upload to the special folder "?colar", all
                    // counted in the same group.
                    foreach (string c in arquivos) EnviarArquivo(c, "?colar", g);
                    return true;
                }
                if (pastas > 0)
                {
                    Aviso("Pastas não podem ser coladas: compacte em .zip ou use o botão Arquivos.", true);
                    return true;
                }
                // With no files or folders, text is sent as subtype 7, the same as when polling.
                if (AreaWindows.TemTexto())
                {
                    string texto = AreaWindows.Texto();
                    if (texto.Length > 300000) texto = texto.Substring(0, 300000);
                    if (EnviarDados(7, new Escritor().Texto(texto).Pronto())) ultimoTextoEnviado = texto;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Runs once per transfer in a group; the count is updated under the group lock so only the
        /// call that completes the group continues.
        /// </summary>
        void GrupoAvancou(Transferencia t)
        {
            GrupoClip grupo = t.Grupo;
            bool fim;
            lock (grupo)
            {
                grupo.Feitos++;
                if (t.Ok) grupo.Itens.Add(t); else grupo.Falhou = true;
                fim = grupo.Feitos == grupo.Total;
            }
            if (!fim) return;
            if (grupo.Baixando)
            {
                // Downloads are put on the local clipboard as a file list. Their paths are also
                // remembered so the clipboard poll and Colar will not upload them back.
                if (grupo.Itens.Count == 0) { Aviso("Não foi possível copiar os arquivos do cliente.", true); return; }
                NaTela(delegate
                {
                    try
                    {
                        StringCollection sc = new StringCollection();
                        foreach (Transferencia x in grupo.Itens) { sc.Add(x.CaminhoLocal); vindosDoCliente.Add(x.CaminhoLocal); }
                        AreaWindows.PorArquivos(sc);
                        Aviso("Pronto! " + (sc.Count == 1 ? "Arquivo copiado" : sc.Count + " arquivos copiados") + " do cliente  -  aperte Ctrl+V no seu computador" + (grupo.Falhou ? "  (alguns falharam)" : ""), grupo.Falhou);
                    }
                    catch (Exception e) { Aviso("Não foi possível usar a área de transferência: " + e.Message, true); }
                });
            }
            else
            {
                // An upload group replaced by a newer copy finishes without publishing.
                if (grupo != envioClipAtual) return;
                PublicarArquivos(grupo);
            }
        }

        /// <summary>
        /// Sends the remote paths of the files that arrived. Without any successful file, it only
        /// shows an error.
        /// </summary>
        void PublicarArquivos(GrupoClip grupo)
        {
            if (grupo.Itens.Count == 0) { Aviso("Não foi possível enviar os arquivos para colar no cliente.", true); return; }
            Escritor w = new Escritor().Int(grupo.Itens.Count);
            foreach (Transferencia x in grupo.Itens) w.Texto(x.CaminhoRemoto);
            bool colar = grupo.ColarAoConcluir;
            // A client with colar_arquivos receives subtype 9 when a paste is wanted, or 8 to only
            // prepare its clipboard.
            if (temColarArquivos)
            {
                if (!EnviarDados(colar ? 9 : 8, w.Pronto())) { Aviso("Conexão perdida antes de preparar os arquivos no cliente.", true); return; }
                Aviso(colar ? "Arquivos enviados; aguardando a colagem..." : "Arquivos enviados; preparando a área de transferência do cliente...", grupo.Falhou);
                return;
            }
            // Otherwise the paths go as subtype 8, and a paste is simulated with key-down and
            // key-up messages, the first key held around the second.
            if (!EnviarDados(8, w.Pronto())) return;
            if (colar)
            {
                Enviar(14, (int)Keys.ControlKey, 0);
                Enviar(14, (int)Keys.V, 0);
                Enviar(15, (int)Keys.V, 0);
                Enviar(15, (int)Keys.ControlKey, 0);
            }
            Aviso("Arquivos enviados ao cliente.", grupo.Falhou);
        }

        /// <summary>
        /// Ends every unfinished transfer with the given reason; called on disconnect and on close.
        /// </summary>
        void FalharTransferencias(string motivo)
        {
            List<Transferencia> ts;
            // The list is copied under the lock and Terminar runs outside it, since Terminar takes
            // the group lock and posts to the form.
            lock (transferencias) { ts = new List<Transferencia>(transferencias.Values); }
            foreach (Transferencia t in ts) if (!t.Terminada) Terminar(t, "Erro: " + motivo, false);
        }

        void Mostrar(Transferencia t)
        {
            NaTela(delegate { if (arquivos != null && !arquivos.IsDisposed) arquivos.AtualizarTransferencia(t); });
        }

        // se já existe, troca o nome: "arquivo (2).txt"
        static string NomeLivre(string caminho)
        {
            // "relatorio.txt" with that name taken becomes "relatorio (2).txt", then "(3)" and so
            // on. A name whose ".parcial" file exists also counts as taken.
            if (!File.Exists(caminho) && !File.Exists(caminho + ".parcial")) return caminho;
            string pasta = Path.GetDirectoryName(caminho);
            string nome = Path.GetFileNameWithoutExtension(caminho);
            string ext = Path.GetExtension(caminho);
            for (int i = 2; ; i++)
            {
                string c = Path.Combine(pasta, nome + " (" + i + ")" + ext);
                if (!File.Exists(c) && !File.Exists(c + ".parcial")) return c;
            }
        }

        /// <summary>
        /// Entry of the monitor combo box; Indice is sent as-is, -1 for all monitors.
        /// </summary>
        class ItemMonitor
        {
            public int Indice;
            public string Texto;
            /// <summary>
            /// The combo box shows this text for the item.
            /// </summary>
            public override string ToString() { return Texto; }
        }
    }
}
