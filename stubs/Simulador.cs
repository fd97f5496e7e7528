/*
 * Stand-in for the two programs the technician's client talks to, which cannot be had here: the
 * central server (sign-in, online status, history, events, connecting) and, once a connection is
 * made, the customer's remote-access program (ClienteSimulado). It listens on 127.0.0.1 and speaks
 * the wire formats of ../shared/PROTOCOLO.md. Its data is the settings file simulador.cfg (read
 * again at every request) and the history file historico.txt beside it, one JSON record a line.
 * Lines typed on its standard input play the person at the client's computer.
 *
 * Run: mono Simulador.exe [settings file]   (default: simulador.cfg in the current folder)
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ZalnoRel
{
    internal class TecnicoCfg
    {
        public string Usuario, Senha, Nome;
        public bool Todos;
    }

    internal class ClienteCfg
    {
        public string Id, Nome, Senha, Pasta;
        public bool Online;
    }

    internal static class Simulador
    {
        static string arqCfg;
        static readonly object travaHistorico = new object();
        static readonly Dictionary<string, int> erradas = new Dictionary<string, int>();
        static readonly Dictionary<string, DateTime> bloqueados = new Dictionary<string, DateTime>();
        public static readonly List<ClienteSimulado> Sessoes = new List<ClienteSimulado>();

        public static List<TecnicoCfg> Tecnicos = new List<TecnicoCfg>();
        public static List<ClienteCfg> Clientes = new List<ClienteCfg>();
        public static string Empresa = "ZalnoRel Software";
        static int porta = 5960;

        static void Main(string[] args)
        {
            arqCfg = Path.GetFullPath(args.Length > 0 ? args[0] : "simulador.cfg");
            LerCfg();
            TcpListener escuta = new TcpListener(IPAddress.Loopback, porta);
            escuta.Start();
            Console.WriteLine("Simulador ouvindo em 127.0.0.1:" + porta + " (" + arqCfg + ")");
            new Thread(Console_) { IsBackground = true }.Start();
            while (true)
            {
                TcpClient tcp = escuta.AcceptTcpClient();
                new Thread(delegate () { Atender(tcp); }) { IsBackground = true }.Start();
            }
        }

        // Relê o arquivo de configuração: técnicos, clientes, empresa e porta.
        static void LerCfg()
        {
            List<TecnicoCfg> tecnicos = new List<TecnicoCfg>();
            List<ClienteCfg> clientes = new List<ClienteCfg>();
            string pasta = Path.GetDirectoryName(arqCfg);
            foreach (string linha in File.ReadAllLines(arqCfg, Encoding.UTF8))
            {
                string l = linha.Trim();
                int i = l.IndexOf('=');
                if (l.StartsWith("#") || i <= 0) continue;
                string chave = l.Substring(0, i).Trim().ToLowerInvariant();
                string[] p = l.Substring(i + 1).Split('|');
                if (chave == "porta") int.TryParse(p[0].Trim(), out porta);
                else if (chave == "empresa") Empresa = p[0].Trim();
                else if (chave == "tecnico" && p.Length >= 3)
                    tecnicos.Add(new TecnicoCfg { Usuario = p[0].Trim(), Senha = p[1], Nome = p[2].Trim(), Todos = p.Length > 3 && p[3].Trim() == "todos" });
                else if (chave == "cliente" && p.Length >= 5)
                    clientes.Add(new ClienteCfg { Id = p[0].Trim(), Nome = p[1].Trim(), Senha = p[2], Online = p[3].Trim() == "online", Pasta = Path.Combine(pasta, p[4].Trim()) });
            }
            Tecnicos = tecnicos;
            Clientes = clientes;
        }

        static ClienteCfg Cliente(string id)
        {
            foreach (ClienteCfg c in Clientes) if (c.Id == id) return c;
            return null;
        }

        // Uma conexão: uma linha de pedido e uma de resposta; "conectar" segue como sessão.
        static void Atender(TcpClient tcp)
        {
            try
            {
                NetworkStream s = tcp.GetStream();
                s.ReadTimeout = 30000;
                MemoryStream linha = new MemoryStream();
                int b;
                while ((b = s.ReadByte()) != '\n')
                {
                    if (b < 0 || linha.Length > 1024 * 1024) throw new IOException();
                    linha.WriteByte((byte)b);
                }
                Dictionary<string, object> pedido = Json.Ler(Encoding.UTF8.GetString(linha.ToArray()));
                ClienteCfg cliente = null;
                Dictionary<string, object> resposta;
                lock (travaHistorico) { LerCfg(); resposta = Responder(pedido, out cliente); }
                byte[] r = Encoding.UTF8.GetBytes(Json.Escrever(resposta) + "\n");
                s.Write(r, 0, r.Length);
                if (cliente != null) new ClienteSimulado(cliente, Tecnico(pedido), s).Sessao();
            }
            catch (Exception e) { Console.WriteLine("Conexão encerrada: " + e.Message); }
            finally { tcp.Close(); }
        }

        static TecnicoCfg Tecnico(Dictionary<string, object> pedido)
        {
            foreach (TecnicoCfg t in Tecnicos)
                if (t.Usuario == Json.Str(pedido, "usuario") && t.Senha == Json.Str(pedido, "senha")) return t;
            return null;
        }

        static Dictionary<string, object> Responder(Dictionary<string, object> pedido, out ClienteCfg sessao)
        {
            sessao = null;
            TecnicoCfg tec = Tecnico(pedido);
            if (tec == null) return Json.Msg("ok", false, "erro", "Usuário ou senha incorretos.");
            string tipo = Json.Str(pedido, "tipo");
            Console.WriteLine(tec.Usuario + ": " + tipo + " " + Json.Str(pedido, "id"));
            object o;
            if (tipo == "login") return Json.Msg("ok", true, "nome", tec.Nome);
            if (tipo == "status")
            {
                List<object> online = new List<object>();
                if (pedido.TryGetValue("ids", out o) && o is List<object>)
                    foreach (object id in (List<object>)o)
                    {
                        ClienteCfg c = Cliente(id.ToString());
                        if (c != null && c.Online) online.Add(c.Id);
                    }
                return Json.Msg("ok", true, "online", online);
            }
            if (tipo == "historico")
            {
                string id = Json.Str(pedido, "id");
                int limite;
                if (!int.TryParse(Json.Str(pedido, "limite"), out limite)) limite = 2000;
                List<object> itens = new List<object>();
                string arq = ArqHistorico();
                string[] linhas = File.Exists(arq) ? File.ReadAllLines(arq, Encoding.UTF8) : new string[0];
                for (int i = linhas.Length - 1; i >= 0 && itens.Count < limite; i--)
                {
                    if (linhas[i].Trim() == "") continue;
                    Dictionary<string, object> r = Json.Ler(linhas[i]);
                    if (id != "" && Json.Str(r, "id") != id) continue;
                    if (!tec.Todos && Json.Str(r, "usuario") != tec.Usuario) continue;
                    itens.Add(r);
                }
                return Json.Msg("ok", true, "todos", tec.Todos, "itens", itens);
            }
            if (tipo == "evento")
            {
                Registrar(tec, Json.Str(pedido, "id"), Json.Str(pedido, "evento"), Json.Str(pedido, "detalhe"), 0, 0);
                return Json.Msg("ok", true);
            }
            if (tipo == "conectar")
            {
                ClienteCfg c = Cliente(Json.Str(pedido, "id"));
                if (c == null) return Json.Msg("ok", false, "erro", "ID de cliente não encontrado.");
                if (!c.Online) return Json.Msg("ok", false, "erro", "O cliente não está online.");
                DateTime ate;
                if (bloqueados.TryGetValue(c.Id, out ate) && ate > DateTime.Now)
                {
                    Registrar(tec, c.Id, "bloqueado", "", 0, 0);
                    return Json.Msg("ok", false, "erro", "O cliente bloqueou novos acessos por 5 minutos (senhas erradas).");
                }
                sessao = c;
                return Json.Msg("ok", true);
            }
            return Json.Msg("ok", false, "erro", "Pedido desconhecido: " + tipo);
        }

        static string ArqHistorico()
        {
            return Path.Combine(Path.GetDirectoryName(arqCfg), "historico.txt");
        }

        public static void Registrar(TecnicoCfg tec, string id, string evento, string detalhe, long duracao, double mb)
        {
            ClienteCfg c = Cliente(id);
            Dictionary<string, object> r = Json.Msg("data", DateTime.Now.ToString("dd/MM/yyyy HH:mm"), "evento", evento,
                "tecnico", tec != null ? tec.Nome : "", "usuario", tec != null ? tec.Usuario : "", "cliente", c != null ? c.Nome : "",
                "id", id, "duracao", duracao, "mb", Math.Round(mb, 2), "detalhe", detalhe);
            lock (travaHistorico) File.AppendAllText(ArqHistorico(), Json.Escrever(r) + "\n", Encoding.UTF8);
            Console.WriteLine("historico: " + evento + " " + id + " " + detalhe);
        }

        // Conta as senhas erradas seguidas: na terceira o cliente responde 2 e bloqueia por 5 minutos.
        public static byte Autenticar(ClienteCfg c, bool certa)
        {
            lock (erradas)
            {
                int n;
                erradas.TryGetValue(c.Id, out n);
                erradas[c.Id] = certa ? 0 : n + 1;
                if (certa) return 1;
                if (n + 1 < 3) return 0;
                erradas[c.Id] = 0;
                bloqueados[c.Id] = DateTime.Now.AddMinutes(5);
                return 2;
            }
        }

        // A pessoa no computador do cliente: texto, arquivos, aviso ou erro, em todas as sessões abertas.
        static void Console_()
        {
            string linha;
            while ((linha = Console.ReadLine()) != null)
            {
                linha = linha.Trim();
                int i = linha.IndexOf(' ');
                string cmd = i < 0 ? linha : linha.Substring(0, i), resto = i < 0 ? "" : linha.Substring(i + 1).Trim();
                List<ClienteSimulado> sessoes;
                lock (Sessoes) sessoes = new List<ClienteSimulado>(Sessoes);
                if (sessoes.Count == 0 && cmd != "") Console.WriteLine("Nenhuma sessão aberta.");
                foreach (ClienteSimulado s in sessoes) s.Comando(cmd, resto);
            }
        }
    }
}
