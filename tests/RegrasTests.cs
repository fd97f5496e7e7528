/*
 * The rules the jobs rest on, through the program's own code: the version comparison of the
 * update check, the texts of the history window, the "up" of the file window, the protected
 * password of "remember", and the cleaning of old clipboard copies at start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZalnoRel
{
    public class RegrasTests
    {
        [Fact]
        public void NovaVersaoSoQuandoMaiorQueAInstalada()
        {
            // A leading BOM and spaces inside the version are tolerated, and 1.5 is newer than
            // 1.4.14 because the second part, 5, beats 4.
            Assert.Equal("1.5", AtualizacaoTecnico.NovaVersao("\uFEFF{\"versao\": \" 1.5\"}", "1.4.14"));
            Assert.Equal("1.4.14.1", AtualizacaoTecnico.NovaVersao("{\"versao\":\"1.4.14.1\",\"x\":[1,2.5,null]}", "1.4.14"));
            Assert.Equal("", AtualizacaoTecnico.NovaVersao("{\"versao\":\"1.4.14.0\"}", "1.4.14"));
            Assert.Equal("", AtualizacaoTecnico.NovaVersao("{\"versao\":\"1.4.9\"}", "1.4.14"));
            // A version that is not numeric, or a body that is not JSON, gives "", the same answer
            // as "no update".
            Assert.Equal("", AtualizacaoTecnico.NovaVersao("{\"versao\":\"beta\"}", "1.4.14"));
            Assert.Equal("", AtualizacaoTecnico.NovaVersao("<html>", "1.4.14"));
        }

        /// <summary>
        /// Runs FormHistorico's method named metodo on the parsed record and returns its text.
        /// </summary>
        static string Historico(string metodo, string json)
        {
            return (string)Simulacao.Chamar(typeof(FormHistorico), metodo, Json.Ler(json));
        }

        [Fact]
        public void HistoricoMostraDuracaoMbENomesDeEvento()
        {
            // Durations below an hour, such as 125 s, show minutes and two-digit seconds: 2 min 5
            // s gives "2min 05s". From an hour up the seconds are dropped: 3725 s is 1 h 2 min 5 s
            // and gives "1h02". Zero or a missing duration gives an empty text.
            Assert.Equal("2min 05s", Historico("Duracao", "{\"duracao\":125}"));
            Assert.Equal("1h02", Historico("Duracao", "{\"duracao\":3725}"));
            Assert.Equal("", Historico("Duracao", "{\"duracao\":0}"));
            Assert.Equal("", Historico("Duracao", "{}"));
            // For "acesso", mb 12.34 shows with one decimal and the detail follows after " • ".
            // With no mb and no detail the result is "0.0 MB" and no separator. For file events
            // only the detail shows, whatever the mb.
            Assert.Equal("12.3 MB transferidos  •  x", Historico("Detalhe", "{\"evento\":\"acesso\",\"mb\":12.34,\"detalhe\":\"x\"}"));
            Assert.Equal("0.0 MB transferidos", Historico("Detalhe", "{\"evento\":\"acesso\"}"));
            Assert.Equal("a.txt", Historico("Detalhe", "{\"evento\":\"arquivo_enviado\",\"mb\":1,\"detalhe\":\"a.txt\"}"));
            // A known event code becomes its label, and an unknown code comes back unchanged.
            Assert.Equal("Senha incorreta", Simulacao.Chamar(typeof(FormHistorico), "NomeEvento", "senha_incorreta"));
            Assert.Equal("novo_evento", Simulacao.Chamar(typeof(FormHistorico), "NomeEvento", "novo_evento"));
        }

        [Fact]
        public void AcimaVoltaAoInicioNaRaizDoDisco()
        {
            // The trailing slash of "/home/loja/" is ignored, so the parent is "/home". A drive
            // root and the empty path both lead to "", the start level.
            Assert.Equal("/home", Simulacao.Chamar(typeof(FormArquivos), "Acima", "/home/loja/"));
            Assert.Equal("", Simulacao.Chamar(typeof(FormArquivos), "Acima", "C:\\"));
            Assert.Equal("", Simulacao.Chamar(typeof(FormArquivos), "Acima", ""));
        }

        [Fact]
        public void SenhaProtegidaVoltaSoParaQuemAProtegeu()
        {
            // The protected text must differ from the password and open back to it. Text that is
            // not base64 opens to "" instead of throwing, and an empty password stays empty.
            string p = ProgramaTecnico.Proteger("segredo");
            Assert.NotEqual("segredo", p);
            Assert.Equal("segredo", ProgramaTecnico.Abrir(p));
            Assert.Equal("", ProgramaTecnico.Abrir("não é base64"));
            Assert.Equal("", ProgramaTecnico.Proteger(""));
        }

        [Fact]
        public void LimpaSoAsCopiasComMaisDeDoisDias()
        {
            // Random suffixes keep these folders from clashing with others in the shared copies
            // folder.
            string velha = Path.Combine(ProgramaTecnico.PastaCopiados, "velha-" + Guid.NewGuid().ToString("N"));
            string nova = Path.Combine(ProgramaTecnico.PastaCopiados, "nova-" + Guid.NewGuid().ToString("N"));
            // The old folder gets a subfolder and a file, so the cleanup has to remove folders
            // with contents.
            Directory.CreateDirectory(Path.Combine(velha, "sub"));
            File.WriteAllText(Path.Combine(velha, "a.txt"), "a");
            Directory.CreateDirectory(nova);
            // The dates are set only after the file is written, because writing inside the folder
            // would refresh its last write time.
            Directory.SetLastWriteTime(velha, DateTime.Now.AddDays(-3));
            Directory.SetCreationTime(velha, DateTime.Now.AddDays(-3));
            Simulacao.Chamar(typeof(ProgramaTecnico), "LimparCopiasAntigas");
            Assert.False(Directory.Exists(velha));
            Assert.True(Directory.Exists(nova));
            Directory.Delete(nova);
        }
    }
}
