/*
 * The central's requests as the program makes them (Central over Conexao and Json), against the
 * stand-in: sign-in, online status, history with its filters, events, and a refused connection.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace ZalnoRel
{
    /// <summary>
    /// Tests in the "Simulador" collection never run in parallel with each other. That matters
    /// because Central.Login switches the signed-in technician for the whole program.
    /// </summary>
    [Collection("Simulador")]
    public class CentralTests
    {
        readonly Simulacao sim;

        public CentralTests(Simulacao sim)
        {
            this.sim = sim;
        }

        [Fact]
        public void LoginCertoDaONomeEErradoDaOErroDaCentral()
        {
            // A wrong password makes Responder answer ok false with "Usuário ou senha
            // incorretos.", and Login is expected to raise that text as the exception message. The
            // finally signs in again as suporte, the account the other tests rely on.
            try
            {
                Exception e = Assert.Throws<Exception>(() => Central.Login("suporte", "errada"));
                Assert.Equal("Usuário ou senha incorretos.", e.Message);
                Assert.Equal("Suporte Técnico", Central.Login("suporte", "1234"));
                Assert.Equal("Suporte Técnico", ProgramaTecnico.Nome);
            }
            finally { Central.Login("suporte", "1234"); }
        }

        [Fact]
        public void OnlineDevolveSoOsClientesOnline()
        {
            // Responder's status answer keeps only ids that exist in the settings and are marked
            // online. The offline 444555666 and the unknown 000000000 are therefore dropped alike.
            HashSet<string> on = Central.Online(new List<string> { "111222333", "444555666", "000000000" });
            Assert.Equal(new[] { "111222333" }, on);
            Assert.Empty(Central.Online(new List<string>()));
        }

        [Fact]
        public void HistoricoFiltraPorIdLimitaETrazSoOsProprios()
        {
            // Registrar prints "historico: evento id detalhe" only after appending the record to
            // historico.txt. Waiting on that line means the record is on disk before the next
            // step.
            Central.Evento("444555666", "arquivo_enviado", "a.txt");
            Assert.True(Simulacao.Esperar(() => sim.Tem("historico: arquivo_enviado 444555666 a.txt")));
            try
            {
                Central.Login("ana", "abcd");
                Central.Evento("444555666", "arquivo_baixado", "b.txt  (1 B)");
                Assert.True(Simulacao.Esperar(() => sim.Tem("historico: arquivo_baixado 444555666")));
                List<Dictionary<string, object>> proprios = Central.Historico("", 2000);
                Assert.True(Central.HistoricoSoProprio);
                Assert.All(proprios, r => Assert.Equal("Ana Souza", Json.Str(r, "tecnico")));
            }
            finally { Central.Login("suporte", "1234"); }

            // The history is read from historico.txt's last line backwards, so records come newest
            // first: ana's arquivo_baixado comes before suporte's arquivo_enviado.
            List<Dictionary<string, object>> todos = Central.Historico("444555666", 2000);
            Assert.False(Central.HistoricoSoProprio);
            Assert.Equal("arquivo_baixado", Json.Str(todos[0], "evento"));
            Assert.Equal("Filial", Json.Str(todos[0], "cliente"));
            Assert.Equal("arquivo_enviado", Json.Str(todos[1], "evento"));
            // A limite of 1 stops the backward scan at the first matching record.
            Assert.Single(Central.Historico("444555666", 1));
            Assert.Empty(Central.Historico("999999999", 2000));
        }

        [Fact]
        public void ConectarClienteOfflineOuDesconhecidoDaOErro()
        {
            Assert.Equal("O cliente não está online.", Assert.Throws<Exception>(() => Central.Conectar("444555666")).Message);
            Assert.Equal("ID de cliente não encontrado.", Assert.Throws<Exception>(() => Central.Conectar("1")).Message);
        }
    }
}
