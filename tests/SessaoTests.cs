/*
 * A remote session as the technician runs it: JanelaRemota (and its FormArquivos) on the UI
 * thread, against the stand-in playing the client 111222333, whose disk is the folder "loja".
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZalnoRel
{
    /// <summary>
    /// Shares the simulator with CentralTests and runs one at a time with it.
    /// </summary>
    [Collection("Simulador")]
    public class SessaoTests
    {
        readonly Simulacao sim;

        public SessaoTests(Simulacao sim)
        {
            this.sim = sim;
        }

        /// <summary>
        /// The window is created and shown on the UI thread, with the key derived from the password
        /// by Protocolo.Chave. The recusada callback lets a test see when the password is refused.
        /// </summary>
        static JanelaRemota Abrir(string senha, MethodInvoker recusada)
        {
            return Simulacao.Na(() =>
            {
                JanelaRemota j = new JanelaRemota("111222333", "Loja Teste", Protocolo.Chave(senha), recusada);
                j.Show();
                return j;
            });
        }

        /// <summary>
        /// Clears the local clipboard first, so every session starts from the same empty clipboard.
        /// It then waits on the window's own conectado and temClip fields.
        /// </summary>
        static JanelaRemota Conectada()
        {
            Simulacao.Na(() => Clipboard.Clear());
            JanelaRemota jr = Abrir("loja123", null);
            Assert.True(Simulacao.EsperarNa(() => Simulacao.Campo<bool>(jr, "conectado") && Simulacao.Campo<bool>(jr, "temClip")));
            return jr;
        }

        static string Status(JanelaRemota jr)
        {
            return Simulacao.Na(() => Simulacao.Campo<LinkLabel>(jr, "lblStatus").Text);
        }

        static TelaRemota Tela(JanelaRemota jr) { return Simulacao.Campo<TelaRemota>(jr, "tela"); }

        /// <summary>
        /// Writes a file on the client's Desktop inside sim.Loja, the folder the simulated client
        /// shows as its disk. The full path it returns is the remote path used by downloads and the
        /// clipboard.
        /// </summary>
        string Arquivo(string nome, string texto)
        {
            string p = Path.Combine(sim.Loja, "Desktop", nome);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, texto);
            return p;
        }

        [Fact]
        public void SenhaErradaERecusadaEAvisaACentralECertaConecta()
        {
            // With a single wrong try, the count kept by Autenticar stays under the three that
            // block, so the connection with the right password that follows is accepted.
            bool recusada = false;
            JanelaRemota jr = Abrir("errada", delegate { recusada = true; });
            Assert.True(Simulacao.EsperarNa(() => recusada));
            Assert.True(Simulacao.Esperar(() => Status(jr).Contains("Senha incorreta.")));
            Assert.True(Simulacao.Esperar(() => sim.Tem("historico: senha_incorreta 111222333")));
            Simulacao.Na(() => jr.Close());

            // Closing a connected window is expected to record an "acesso" event.
            jr = Conectada();
            Simulacao.Na(() => jr.Close());
            Assert.True(Simulacao.Esperar(() => sim.Tem("historico: acesso 111222333")));
        }

        [Fact]
        public void TelaSegueOMonitorEscolhidoEOCliqueCaiNoPixelRemoto()
        {
            JanelaRemota jr = Conectada();
            TelaRemota tela = Tela(jr);
            // The expected sizes and the three monitor entries are the ones the simulated client
            // reports. Choosing entry 1 must switch the remote size to 1024x768.
            Assert.True(Simulacao.EsperarNa(() => tela.LarguraRemota == 1280 && tela.AlturaRemota == 720));
            ComboBox cmb = Simulacao.Campo<ComboBox>(jr, "cmbMonitor");
            Assert.True(Simulacao.EsperarNa(() => cmb.Items.Count == 3));
            Assert.Equal("Monitor 2  1024x768", Simulacao.Na(() => cmb.Items[1].ToString()));
            Simulacao.Na(() => cmb.SelectedIndex = 1);
            Assert.True(Simulacao.EsperarNa(() => tela.LarguraRemota == 1024 && tela.AlturaRemota == 768));

            // Esticado: um clique fora da imagem vai para a borda da tela remota.
            Simulacao.Na(() => Simulacao.Chamar(jr, "MudarExibicao", 2));
            Assert.Equal(TelaRemota.ESTICADO, tela.Modo);
            // A right click 50 pixels beyond the stretched image is clamped to the last remote
            // pixel, which is the size minus one: 1024x768 gives 1023,767.
            Simulacao.Na(() => Simulacao.Chamar(tela, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, tela.Width + 50, tela.Height + 50, 0)));
            Assert.True(Simulacao.Esperar(() => sim.Tem("clique direito em 1023,767")));
            // Original: a tela fica do tamanho remoto, com rolagem.
            Simulacao.Na(() => Simulacao.Chamar(jr, "MudarExibicao", 0));
            // In original mode the screen is undocked and at least as large as the remote screen,
            // so the window scrolls.
            Assert.True(Simulacao.Na(() => tela.Dock == DockStyle.None && tela.Width >= 1024 && tela.Height >= 768));
            Simulacao.Na(() => jr.Close());
        }

        [Fact]
        public void TeclasVaoAoClienteESaoSoltasQuandoOFocoSai()
        {
            JanelaRemota jr = Conectada();
            TelaRemota tela = Tela(jr);
            // Keys.Q has the value 81. Losing focus must release held keys, so the client sees
            // "solta" without any KeyUp.
            Simulacao.Na(() => Simulacao.Chamar(tela, "OnKeyDown", new KeyEventArgs(Keys.Q)));
            Assert.True(Simulacao.Esperar(() => sim.Tem("tecla 81 apertada")));
            Simulacao.Na(() => Simulacao.Chamar(tela, "OnLostFocus", EventArgs.Empty));
            Assert.True(Simulacao.Esperar(() => sim.Tem("tecla 81 solta")));
            Simulacao.Na(() => jr.Close());
        }

        [Fact]
        public void FerramentasAvisosErroDoClienteEReconectar()
        {
            JanelaRemota jr = Conectada();
            Simulacao.Na(() => Simulacao.Campo<ToolStripMenuItem>(jr, "miCtrlAltDel").PerformClick());
            Assert.True(Simulacao.Esperar(() => Status(jr) == "Ctrl + Alt + Del enviado no cliente."));
            // Console_ splits the typed line at the first space into the command "erro" and the
            // rest "Falha no cliente", and passes both to every open session's Comando.
            sim.Digitar("erro Falha no cliente");
            Assert.True(Simulacao.Esperar(() => Status(jr) == "Desconectado  -  Falha no cliente"));
            Button reconectar = Simulacao.Campo<Button>(jr, "btnReconectar");
            Assert.True(Simulacao.Na(() => reconectar.Visible));
            Simulacao.Na(() => reconectar.PerformClick());
            // Reconnecting must both restore conectado and hide the button again.
            Assert.True(Simulacao.EsperarNa(() => Simulacao.Campo<bool>(jr, "conectado") && !reconectar.Visible));
            Simulacao.Na(() => jr.Close());
        }

        [Fact]
        public void ArquivosNavegaBaixaComNomeLivreEnviaEMostra()
        {
            string remoto = Arquivo("relatorio.txt", "vendas");
            JanelaRemota jr = Conectada();
            Simulacao.Na(() => Simulacao.Campo<ToolStripMenuItem>(jr, "miArquivos").PerformClick());
            FormArquivos fa = Simulacao.Formulario<FormArquivos>();
            ListView lista = Simulacao.Campo<ListView>(fa, "lista");
            // The start level lists two entries, the second being the Desktop. Opening it must set
            // atual to Loja/Desktop, where "vendas" shows as "6 B". Acima of that path then leads
            // back to Loja.
            Assert.True(Simulacao.EsperarNa(() => lista.Items.Count == 2 && lista.Items[1].Text == "Área de Trabalho"));
            Simulacao.Na(() => { lista.Items[1].Selected = true; Simulacao.Chamar(fa, "Abrir"); });
            Assert.True(Simulacao.EsperarNa(() => Simulacao.Campo<string>(fa, "atual") == Path.Combine(sim.Loja, "Desktop")));
            Assert.True(Simulacao.Na(() => lista.Items.Cast<ListViewItem>().Any(i => i.Text == "relatorio.txt" && i.SubItems[1].Text == "6 B")));
            Simulacao.Na(() => Simulacao.Chamar(fa, "Navegar", Simulacao.Chamar(typeof(FormArquivos), "Acima", Simulacao.Campo<string>(fa, "atual"))));
            Assert.True(Simulacao.EsperarNa(() => Simulacao.Campo<string>(fa, "atual") == sim.Loja));

            string local = Path.Combine(sim.Pasta, "baixados");
            Directory.CreateDirectory(local);
            Simulacao.Na(() => jr.Baixar(remoto, "relatorio.txt", 6, local));
            Assert.True(Simulacao.Esperar(() => File.Exists(Path.Combine(local, "relatorio.txt"))));
            // A second download with the same name must not overwrite the first. It becomes
            // "relatorio (2).txt" with the same content.
            Simulacao.Na(() => jr.Baixar(remoto, "relatorio.txt", 6, local));
            Assert.True(Simulacao.Esperar(() => File.Exists(Path.Combine(local, "relatorio (2).txt"))));
            Assert.Equal("vendas", File.ReadAllText(Path.Combine(local, "relatorio (2).txt")));
            // The history record carries the remote path followed by two spaces and the size in
            // parentheses.
            Assert.True(Simulacao.Esperar(() => sim.Tem("historico: arquivo_baixado 111222333 " + remoto + "  (6 B)")));

            // Mostrar arquivo: o explorer.exe do PATH recebe /select com o caminho.
            string bin = Path.Combine(sim.Pasta, "bin");
            Directory.CreateDirectory(bin);
            // A shell script named explorer.exe is put first on PATH. When the program starts
            // explorer, it runs the script, which writes its arguments to explorer.txt.
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$*\" > \"" + Path.Combine(sim.Pasta, "explorer.txt") + "\"\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            ListView filas = Simulacao.Campo<ListView>(fa, "filas");
            Assert.True(Simulacao.EsperarNa(() => filas.Items[0].SubItems[3].Text == "Concluído"));
            Simulacao.Na(() => { filas.Items[0].Selected = true; Simulacao.Chamar(fa, "AbrirLocal"); });
            Assert.True(Simulacao.Esperar(() => File.Exists(Path.Combine(sim.Pasta, "explorer.txt"))));
            // The argument must be exactly "/select," joined to the downloaded file's local path,
            // with no space.
            Assert.Equal("/select," + Path.Combine(local, "relatorio (2).txt"), File.ReadAllText(Path.Combine(sim.Pasta, "explorer.txt")).Trim());

            // Um nome com caminho fica na pasta escolhida; um arquivo com o nome final que aparece
            // durante a cópia (as respostas esperam a trava da lista) fica como está, e a cópia
            // ganha outro nome livre.
            Simulacao.Na(() => jr.Baixar(remoto, Path.Combine(sim.Pasta, "fora.txt"), 6, local));
            // Only the file name of a name that carries a folder is kept: fora.txt lands in the
            // chosen folder, not in sim.Pasta.
            Assert.True(Simulacao.Esperar(() => File.Exists(Path.Combine(local, "fora.txt"))));
            Assert.False(File.Exists(Path.Combine(sim.Pasta, "fora.txt")));
            Simulacao.Na(() => { lock (Simulacao.Campo<object>(jr, "transferencias")) { jr.Baixar(remoto, "novo.txt", 6, local); File.WriteAllText(Path.Combine(local, "novo.txt"), "outro"); } });
            Assert.True(Simulacao.Esperar(() => File.Exists(Path.Combine(local, "novo (2).txt"))));
            Assert.Equal("vendas", File.ReadAllText(Path.Combine(local, "novo (2).txt")));
            // The file created under the final name keeps its own content, "outro".
            Assert.Equal("outro", File.ReadAllText(Path.Combine(local, "novo.txt")));

            // Enviar: no Início vai para "Recebidos <empresa>" na Área de Trabalho do cliente.
            string meu = Path.Combine(sim.Pasta, "orcamento.txt");
            File.WriteAllText(meu, "orçamento");
            Simulacao.Na(() => jr.EnviarArquivo(meu, ""));
            // The folder name joins "Recebidos" with the configured company name.
            string chegou = Path.Combine(sim.Loja, "Desktop", "Recebidos ZalnoRel Software", "orcamento.txt");
            Assert.True(Simulacao.Esperar(() => File.Exists(chegou) && File.ReadAllText(chegou) == "orçamento"));
            // The "arquivo_enviado" record carries the path on the client's side.
            Assert.True(Simulacao.Esperar(() => sim.Tem("historico: arquivo_enviado 111222333 " + chegou)));
            Simulacao.Na(() => jr.Close());
        }

        [Fact]
        public void TextoCopiadoVaiEVem()
        {
            JanelaRemota jr = Conectada();
            // The text put on the local clipboard must reach the simulated client, which prints it
            // after "área de transferência:".
            Simulacao.Na(() => AreaWindows.PorTexto("copiado aqui"));
            Assert.True(Simulacao.Esperar(() => sim.Tem("área de transferência: copiado aqui")));
            // Console_ turns this line into the command "texto" with the rest "copiado lá", and
            // that rest must land on the local clipboard.
            sim.Digitar("texto copiado lá");
            Assert.True(Simulacao.EsperarNa(() => Clipboard.GetText() == "copiado lá"));
            Simulacao.Na(() => jr.Close());
        }

        [Fact]
        public void ArquivosCopiadosVaoEVem()
        {
            string remoto = Arquivo("foto.txt", "imagem");
            JanelaRemota jr = Conectada();
            sim.Digitar("arquivos " + remoto);
            // Exactly one file must appear on the local clipboard, and the file at that path must
            // hold the remote content "imagem".
            Assert.True(Simulacao.EsperarNa(() => AreaWindows.Arquivos().Count == 1 && AreaWindows.Arquivos()[0].EndsWith("foto.txt")));
            Assert.Equal("imagem", File.ReadAllText(Simulacao.Na(() => AreaWindows.Arquivos()[0])));

            string meu = Path.Combine(sim.Pasta, "planilha.txt");
            File.WriteAllText(meu, "dados");
            // Colar(true) sends the files on the local clipboard to the client, where they are
            // expected on its Desktop.
            Simulacao.Na(() => { AreaWindows.PorArquivos(new StringCollection { meu }); jr.Colar(true); });
            Assert.True(Simulacao.Esperar(() => File.Exists(Path.Combine(sim.Loja, "Desktop", "planilha.txt"))));
            Simulacao.Na(() => jr.Close());
        }
    }
}
