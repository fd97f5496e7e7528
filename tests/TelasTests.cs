/*
 * The windows a technician works in before a session, driven as clicks would drive them, against
 * the stand-in: sign-in with "remember", the saved clients with their online status and the
 * connection from the list, and the history window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZalnoRel
{
    /// <summary>
    /// Tests the technician's windows by driving them on the fixture's shared UI thread.
    /// Simulacao.Na runs a step and waits for it, while Depois queues steps that open modal windows
    /// so the test can answer them. Campo and Chamar reach the private controls and handlers by
    /// reflection. Each test that opens FormTecnico first rewrites the clients file through
    /// Principal. Tests that sign in as someone else restore the fixture's "suporte" login in a
    /// finally block, because the other tests rely on it.
    /// </summary>
    [Collection("Simulador")]
    public class TelasTests
    {
        readonly Simulacao sim;
        /// <summary>
        /// FormTecnico reads this file when it is built, so what Principal writes here decides the
        /// list each test starts with.
        /// </summary>
        readonly string arqClientes = Path.Combine(ProgramaTecnico.Pasta, "clientes.cfg");

        public TelasTests(Simulacao sim)
        {
            this.sim = sim;
        }

        // Fecha a caixa de mensagem aberta (modal) com a resposta dada.
        static void Responder(DialogResult r)
        {
            Form caixa = null;
            // The message box is modal and was opened by a queued Depois call, so this polls the
            // open forms for it by type name; setting its DialogResult ends the modal loop.
            Assert.True(Simulacao.EsperarNa(() => (caixa = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null));
            Simulacao.Na(() => caixa.DialogResult = r);
        }

        [Fact]
        public void LoginRecusaVazioESenhaErradaELembraParaAProxima()
        {
            // Sign-in attempts made through the form change the central's login, so the finally
            // block puts back the one the fixture set up.
            try
            {
                FormLogin f = Simulacao.Na(() => { FormLogin x = new FormLogin(); x.Show(); return x; });
                TextBox usuario = Simulacao.Campo<TextBox>(f, "usuario"), senha = Simulacao.Campo<TextBox>(f, "senha");
                Label erro = Simulacao.Campo<Label>(f, "erro");
                Button entrar = Simulacao.Campo<Button>(f, "entrar");
                Simulacao.Na(() => { usuario.Text = "suporte"; entrar.PerformClick(); });
                // Read without waiting: with the password empty, the error is set during the click
                // itself, before any answer from the central.
                Assert.Equal("Preencha usuário e senha.", Simulacao.Na(() => erro.Text));
                Simulacao.Na(() => { senha.Text = "errada"; entrar.PerformClick(); });
                // The wrong-password message depends on the central's reply, so the test polls for
                // it.
                Assert.True(Simulacao.EsperarNa(() => erro.Text == "Usuário ou senha incorretos."));
                Simulacao.Na(() => { senha.Text = "1234"; Simulacao.Campo<CheckBox>(f, "lembrar").Checked = true; entrar.PerformClick(); });
                Assert.True(Simulacao.EsperarNa(() => f.DialogResult == DialogResult.OK));
                Simulacao.Na(() => f.Dispose());

                // Built but not shown: filling in the remembered user, password and check box has
                // to happen in the constructor.
                FormLogin g = Simulacao.Na(() => new FormLogin());
                Assert.Equal("suporte", Simulacao.Na(() => Simulacao.Campo<TextBox>(g, "usuario").Text));
                Assert.Equal("1234", Simulacao.Na(() => Simulacao.Campo<TextBox>(g, "senha").Text));
                Assert.True(Simulacao.Na(() => Simulacao.Campo<CheckBox>(g, "lembrar").Checked));
                Simulacao.Na(() => g.Dispose());
            }
            finally { Central.Login("suporte", "1234"); }
        }

        FormTecnico Principal(string clientes)
        {
            File.WriteAllText(arqClientes, clientes);
            return Simulacao.Na(() => { FormTecnico x = new FormTecnico(); x.Show(); return x; });
        }

        static string[] Linhas(ListView lista)
        {
            // Each row becomes its text plus the next two columns, e.g. "Zeca 111 222 333 ●
            // Online".
            return Simulacao.Na(() => lista.Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text + " " + i.SubItems[2].Text).ToArray());
        }

        [Fact]
        public void ClientesSalvosEmOrdemComSituacaoERecusaSemNome()
        {
            // The "sem id" line is expected to be left out and the rows sorted by name; the online
            // and offline states come from the clients in simulador.cfg.
            FormTecnico f = Principal("Zeca|111222333|\nsem id| |\nAna|444555666|\n");
            ListView lista = Simulacao.Campo<ListView>(f, "lista");
            Assert.True(Simulacao.Esperar(() => Linhas(lista).SequenceEqual(new[] { "Ana 444 555 666 Offline", "Zeca 111 222 333 ● Online" })));

            // Editar opens FormCliente modally, so it is queued and Formulario then waits for the
            // window to appear.
            Simulacao.Depois(() => Simulacao.Chamar(f, "Editar", (object)null));
            FormCliente fc = Simulacao.Formulario<FormCliente>();
            TextBox nome = Simulacao.Campo<TextBox>(fc, "tNome"), id = Simulacao.Campo<TextBox>(fc, "tId");
            Button salvar = Simulacao.Na(() => (Button)fc.AcceptButton);
            // Saving with the name empty opens a warning box, which is answered below; after that
            // the test expects the ID reduced to its digits.
            Simulacao.Na(() => { id.Text = "777-888 999"; Simulacao.Depois(() => salvar.PerformClick()); });
            Responder(DialogResult.OK);
            Assert.Equal("777888999", Simulacao.Na(() => id.Text));
            // " Bia " is expected to be stored trimmed, as "Bia|777888999|".
            Simulacao.Na(() => { nome.Text = " Bia "; salvar.PerformClick(); });
            Assert.True(Simulacao.Esperar(() => File.ReadAllText(arqClientes).Contains("Bia|777888999|")));
            Assert.Equal("Bia 777 888 999 Offline", Linhas(lista)[1]);

            // Sorted by name, Bia falls between Ana and Zeca at index 1.
            Simulacao.Na(() => lista.Items[1].Selected = true);
            Simulacao.Depois(() => Simulacao.Chamar(f, "Remover"));
            Responder(DialogResult.Yes);
            Assert.True(Simulacao.Esperar(() => !File.ReadAllText(arqClientes).Contains("Bia")));
            Assert.Equal(2, Linhas(lista).Length);
            Simulacao.Na(() => f.Close());

            // Um arquivo que não pôde ser lido na abertura não é regravado vazio.
            using (new FileStream(arqClientes, FileMode.Open, FileAccess.Read, FileShare.None))
                f = Simulacao.Na(() => { FormTecnico x = new FormTecnico(); x.Show(); return x; });
            Simulacao.Depois(() => Simulacao.Chamar(f, "Editar", (object)null));
            fc = Simulacao.Formulario<FormCliente>();
            // The file is unlocked again by now, so this save reaches it after a failed read at
            // opening.
            Simulacao.Na(() => { Simulacao.Campo<TextBox>(fc, "tNome").Text = "Caio"; Simulacao.Campo<TextBox>(fc, "tId").Text = "777888999"; Simulacao.Depois(() => ((Button)fc.AcceptButton).PerformClick()); });
            Responder(DialogResult.OK);
            Assert.Contains("Ana|444555666|", File.ReadAllText(arqClientes));
            Simulacao.Na(() => f.Close());
        }

        [Fact]
        public void SenhaSalvaErradaEApagadaEDepoisPerguntadaELembrada()
        {
            // The saved password is the protected form of "errada", but client 111222333 expects
            // "loja123", so the connection fails and the saved password should be erased.
            FormTecnico f = Principal("Zeca|111222333|" + ProgramaTecnico.Proteger("errada") + "\n");
            ListView lista = Simulacao.Campo<ListView>(f, "lista");
            Simulacao.Na(() => { lista.Items[0].Selected = true; Simulacao.Chamar(f, "ConectarSelecionado"); });
            Assert.True(Simulacao.Esperar(() => File.ReadAllText(arqClientes).Trim() == "Zeca|111222333|"));
            JanelaRemota jr = Simulacao.Formulario<JanelaRemota>();
            Simulacao.Na(() => jr.Close());

            // With no password saved, connecting asks for one in a modal FormSenhaCliente, so the
            // call is queued.
            Simulacao.Depois(() => Simulacao.Chamar(f, "ConectarSelecionado"));
            FormSenhaCliente fs = Simulacao.Formulario<FormSenhaCliente>();
            Simulacao.Na(() =>
            {
                Simulacao.Campo<TextBox>(fs, "t").Text = "loja123";
                Simulacao.Campo<CheckBox>(fs, "chk").Checked = true;
                ((Button)fs.AcceptButton).PerformClick();
            });
            // With "chk" checked, the password should be saved in the third field; Abrir turns it
            // back into plain text.
            Assert.True(Simulacao.Esperar(() => ProgramaTecnico.Abrir(File.ReadAllText(arqClientes).Trim().Split('|')[2]) == "loja123"));
            jr = Simulacao.Formulario<JanelaRemota>();
            Assert.True(Simulacao.EsperarNa(() => Simulacao.Campo<bool>(jr, "conectado")));
            Simulacao.Na(() => { jr.Close(); f.Close(); });
        }

        [Fact]
        public void HistoricoDoTecnicoSemTodosMostraSoOsSeus()
        {
            try
            {
                Central.Login("ana", "abcd");
                Central.Evento("444555666", "arquivo_enviado", "planilha.xls");
                Assert.True(Simulacao.Esperar(() => sim.Tem("historico: arquivo_enviado 444555666 planilha.xls")));
                FormHistorico f = Simulacao.Na(() =>
                {
                    // The ID is given with a space and a hyphen, and the dictionary supplies the
                    // name to show for it.
                    FormHistorico x = new FormHistorico("444 555-666", new Dictionary<string, string> { { "444555666", "Minha Filial" } });
                    x.Show();
                    return x;
                });
                Label info = Simulacao.Campo<Label>(f, "lblInfo");
                Assert.True(Simulacao.EsperarNa(() => info.Text.EndsWith("registro(s)  -  somente os seus acessos")));
                ListView lista = Simulacao.Campo<ListView>(f, "lista");
                // The first column is skipped; the rest hold the event label, the technician's
                // full name, the dictionary name, the grouped ID, an empty column and the file
                // name.
                Assert.Equal(new[] { "Arquivo enviado ao cliente", "Ana Souza", "Minha Filial", "444 555 666", "", "planilha.xls" },
                    Simulacao.Na(() => lista.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Select(s => s.Text).ToArray()));
                Simulacao.Na(() => f.Close());
            }
            finally { Central.Login("suporte", "1234"); }
        }
    }
}
