/*
 * Stand-in for the customer's remote-access program, played on the socket that the central's
 * "conectar" handed over: it sends the challenge and checks the answer against the client's
 * password, then sends its features, two monitors of different sizes and frames of a screen it
 * draws (System.Drawing, PNG) from what it has received: mouse, clicks, wheel, typed keys, flags,
 * clipboard and files. A folder of this machine stands for the client's disk. When the session
 * ends it records "acesso" with its duration and the megabytes moved both ways.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZalnoRel
{
    internal class ClienteSimulado
    {
        static readonly Rectangle[] monitores = { new Rectangle(0, 0, 1280, 720), new Rectangle(1280, 0, 1024, 768) };

        readonly ClienteCfg cliente;
        readonly TecnicoCfg tecnico;
        readonly NetworkStream s;
        readonly object travaEnvio = new object();
        readonly Dictionary<int, FileStream> envios = new Dictionary<int, FileStream>();
        readonly Dictionary<int, string> errosEnvio = new Dictionary<int, string>();
        readonly HashSet<int> cancelados = new HashSet<int>();
        long bytes;
        volatile bool sujo = true, fim;

        // O que aparece na tela simulada.
        int monitor, mouseX, mouseY, roda;
        string clique = "-", clip = "", colando = "";
        bool cursor, qualidade, shift;
        readonly StringBuilder digitado = new StringBuilder();
        readonly List<string> recebidos = new List<string>();

        public ClienteSimulado(ClienteCfg cliente, TecnicoCfg tecnico, NetworkStream s)
        {
            this.cliente = cliente;
            this.tecnico = tecnico;
            this.s = s;
        }

        string Raiz { get { return Path.GetFullPath(cliente.Pasta); } }
        string Desktop { get { return Path.Combine(Raiz, "Desktop"); } }

        public void Sessao()
        {
            Directory.CreateDirectory(Desktop);
            byte[] desafio = new byte[20];
            Array.Copy(Protocolo.Assinatura, desafio, 4);
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(desafio, 4, 16);
            s.Write(desafio, 0, 20);
            byte[] resposta = new byte[32];
            Protocolo.LerExato(s, resposta, 0, 32);
            byte[] seg = new byte[16];
            Array.Copy(desafio, 4, seg, 0, 16);
            byte[] certa = Protocolo.Resposta(Protocolo.Chave(cliente.Senha), seg);
            byte cod = Simulador.Autenticar(cliente, Convert.ToBase64String(certa) == Convert.ToBase64String(resposta));
            s.WriteByte(cod);
            Console.WriteLine("[" + cliente.Id + "] senha " + (cod == 1 ? "certa" : "errada") + (cod == 2 ? ", bloqueado por 5 minutos" : ""));
            if (cod != 1) return;

            DateTime inicio = DateTime.Now;
            lock (Simulador.Sessoes) Simulador.Sessoes.Add(this);
            try
            {
                s.ReadTimeout = Timeout.Infinite;
                Enviar(35, new Escritor().Texto("arquivos ferramentas clipboard colar_arquivos qualidade_video").Pronto());
                Escritor m = new Escritor().Int(monitores.Length).Int(0);
                foreach (Rectangle r in monitores) m.Int(r.X).Int(r.Y).Int(r.Width).Int(r.Height).Bytes(new byte[] { (byte)(r.X == 0 ? 1 : 0) }, 0, 1);
                Enviar(34, m.Pronto());
                Enviar(30, new Escritor().Int(Tela().Width).Int(Tela().Height).Pronto());
                new Thread(Quadros) { IsBackground = true }.Start();
                while (!fim)
                {
                    byte[] e = new byte[9];
                    Protocolo.LerExato(s, e, 0, 9);
                    bytes += 9;
                    Entrada(e[0], BitConverter.ToInt32(e, 1), BitConverter.ToInt32(e, 5));
                }
            }
            catch (Exception e) { Console.WriteLine("[" + cliente.Id + "] sessão: " + e.Message); }
            finally
            {
                fim = true;
                lock (Simulador.Sessoes) Simulador.Sessoes.Remove(this);
                lock (envios) foreach (FileStream f in envios.Values) f.Close();
                Simulador.Registrar(tecnico, cliente.Id, "acesso", "", (long)(DateTime.Now - inicio).TotalSeconds, bytes / 1048576.0);
            }
        }

        Rectangle Tela()
        {
            if (monitor < 0) return new Rectangle(0, 0, 2304, 768);
            return monitores[monitor];
        }

        void Enviar(byte tipo, byte[] corpo)
        {
            lock (travaEnvio)
            {
                s.WriteByte(tipo);
                s.Write(BitConverter.GetBytes(corpo.Length), 0, 4);
                s.Write(corpo, 0, corpo.Length);
                bytes += 5 + corpo.Length;
            }
        }

        void Aviso(int erro, string texto)
        {
            Enviar(44, new Escritor().Int(erro).Texto(texto).Pronto());
        }

        void Entrada(byte tipo, int a, int b)
        {
            lock (this)
            {
                sujo = true;
                switch (tipo)
                {
                    case 10: mouseX = a; mouseY = b; break;
                    case 11: clique = (a == 0 ? "esquerdo" : a == 1 ? "direito" : "meio") + " em " + mouseX + "," + mouseY; break;
                    case 13: roda += a; break;
                    case 14: Tecla(a); break;
                    case 15: if (a == 16) shift = false; break;
                    case 17: fim = true; break;
                    case 18: monitor = a; break;
                    case 21: cursor = a == 1; break;
                    case 25: qualidade = a == 1; break;
                }
            }
            if (tipo == 11) Console.WriteLine("[" + cliente.Id + "] clique " + clique);
            else if (tipo == 14 || tipo == 15) Console.WriteLine("[" + cliente.Id + "] tecla " + a + (tipo == 14 ? " apertada" : " solta"));
            if (tipo == 18) Enviar(30, new Escritor().Int(Tela().Width).Int(Tela().Height).Pronto());
            else if (tipo == 22) Aviso(0, "Ctrl + Alt + Del enviado no cliente.");
            else if (tipo == 23) Aviso(0, "Gerenciador de Tarefas aberto no cliente.");
            else if (tipo == 19)
            {
                byte[] dados = new byte[a];
                Protocolo.LerExato(s, dados, 0, a);
                bytes += a;
                Dados(b, new Leitor(dados));
            }
        }

        void Tecla(int vk)
        {
            if (vk == 16) shift = true;
            else if (vk == 8) { if (digitado.Length > 0) digitado.Length--; }
            else if (vk == 13) digitado.Append('\n');
            else if (vk == 32) digitado.Append(' ');
            else if (vk >= 48 && vk <= 57) digitado.Append((char)vk);
            else if (vk >= 65 && vk <= 90) digitado.Append(shift ? (char)vk : char.ToLowerInvariant((char)vk));
        }

        // Mensagens 19: arquivos e área de transferência.
        void Dados(int subtipo, Leitor l)
        {
            if (subtipo == 1) Lista(l.Texto());
            else if (subtipo == 2)
            {
                int id = l.Int();
                string caminho = l.Texto();
                new Thread(delegate () { Baixar(id, caminho); }) { IsBackground = true }.Start();
            }
            else if (subtipo == 3)
            {
                int id = l.Int();
                string pasta = l.Texto(), nome = Path.GetFileName(l.Texto());
                l.Long();
                if (pasta == "") pasta = Path.Combine(Desktop, "Recebidos " + Simulador.Empresa);
                else if (pasta == "?colar") pasta = Path.Combine(Raiz, "colar");
                try
                {
                    if (!Dentro(pasta)) throw new Exception("Acesso negado.");
                    Directory.CreateDirectory(pasta);
                    lock (envios) envios[id] = new FileStream(Path.Combine(pasta, nome), FileMode.Create, FileAccess.Write);
                }
                catch (Exception e) { lock (envios) errosEnvio[id] = e.Message; }
            }
            else if (subtipo == 4)
            {
                FileStream f;
                lock (envios) envios.TryGetValue(l.Int(), out f);
                if (f != null) f.Write(l.Dados, l.Posicao, l.Restante);
            }
            else if (subtipo == 5)
            {
                int id = l.Int();
                FileStream f;
                string erro;
                lock (envios) { envios.TryGetValue(id, out f); envios.Remove(id); errosEnvio.TryGetValue(id, out erro); }
                if (f != null) f.Close();
                string caminho = f != null ? f.Name : "";
                Enviar(40, new Escritor().Int(id).Texto(erro ?? "").Texto(caminho).Pronto());
                if (f != null) lock (this) { recebidos.Add(caminho); sujo = true; }
                Console.WriteLine("[" + cliente.Id + "] arquivo recebido: " + caminho + " " + (erro ?? ""));
            }
            else if (subtipo == 6)
            {
                int id = l.Int();
                FileStream f;
                lock (envios) { envios.TryGetValue(id, out f); envios.Remove(id); cancelados.Add(id); }
                if (f != null) { f.Close(); File.Delete(f.Name); }
            }
            else if (subtipo == 7)
            {
                string texto = l.Texto();
                lock (this) { clip = texto; sujo = true; }
                Console.WriteLine("[" + cliente.Id + "] área de transferência: " + texto);
            }
            else if (subtipo == 8 || subtipo == 9)
            {
                List<string> arquivos = new List<string>();
                for (int n = l.Int(); n > 0; n--) arquivos.Add(l.Texto());
                lock (this) { clip = "arquivos: " + string.Join(", ", arquivos.ToArray()); colando = ""; sujo = true; }
                Console.WriteLine("[" + cliente.Id + "] área de transferência: " + string.Join(", ", arquivos.ToArray()));
                if (subtipo == 9)
                {
                    foreach (string a in arquivos) File.Copy(a, Path.Combine(Desktop, Path.GetFileName(a)), true);
                    Aviso(0, arquivos.Count + " arquivo(s) colado(s) na Área de Trabalho do cliente.");
                }
            }
            else if (subtipo == 10) lock (this) { colando = "colagem de arquivos começando..."; sujo = true; }
        }

        bool Dentro(string caminho)
        {
            string c = Path.GetFullPath(caminho).TrimEnd('/', '\\');
            return c == Raiz || c.StartsWith(Raiz + Path.DirectorySeparatorChar);
        }

        void Lista(string caminho)
        {
            Escritor itens = new Escritor();
            int n = 0;
            string erro = "";
            try
            {
                if (caminho == "")
                {
                    itens.Bytes(new byte[] { 2 }, 0, 1).Texto("Disco de " + cliente.Nome).Texto(Raiz).Long(new DriveInfo(Raiz).AvailableFreeSpace).Long(0);
                    itens.Bytes(new byte[] { 1 }, 0, 1).Texto("Área de Trabalho").Texto(Desktop).Long(0).Long(0);
                    n = 2;
                }
                else if (!Dentro(caminho)) erro = "Acesso negado: " + caminho;
                else if (!Directory.Exists(caminho)) erro = "Pasta não encontrada: " + caminho;
                else
                {
                    foreach (string d in Directory.GetDirectories(caminho))
                    {
                        itens.Bytes(new byte[] { 1 }, 0, 1).Texto(Path.GetFileName(d)).Texto(d).Long(0).Long(Directory.GetLastWriteTime(d).Ticks);
                        n++;
                    }
                    foreach (string a in Directory.GetFiles(caminho))
                    {
                        FileInfo fi = new FileInfo(a);
                        itens.Bytes(new byte[] { 0 }, 0, 1).Texto(fi.Name).Texto(a).Long(fi.Length).Long(fi.LastWriteTime.Ticks);
                        n++;
                    }
                }
            }
            catch (Exception e) { erro = e.Message; }
            if (erro != "") { itens = new Escritor(); n = 0; }
            byte[] corpo = itens.Pronto();
            Enviar(36, new Escritor().Texto(caminho).Texto(erro).Int(n).Bytes(corpo, 0, corpo.Length).Pronto());
        }

        void Baixar(int id, string caminho)
        {
            try
            {
                if (!Dentro(caminho) || !File.Exists(caminho)) throw new Exception("Arquivo não encontrado: " + caminho);
                using (FileStream f = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    Enviar(37, new Escritor().Int(id).Long(f.Length).Texto("").Pronto());
                    byte[] buf = new byte[64 * 1024];
                    int n;
                    while ((n = f.Read(buf, 0, buf.Length)) > 0)
                    {
                        lock (envios) if (cancelados.Contains(id) || fim) return;
                        Enviar(38, new Escritor().Int(id).Bytes(buf, 0, n).Pronto());
                    }
                }
                Enviar(39, new Escritor().Int(id).Pronto());
                Console.WriteLine("[" + cliente.Id + "] arquivo enviado: " + caminho);
            }
            catch (Exception e)
            {
                try { Enviar(37, new Escritor().Int(id).Long(0).Texto(e.Message).Pronto()); } catch { }
            }
        }

        // A pessoa no cliente (linhas da entrada padrão do simulador).
        public void Comando(string cmd, string resto)
        {
            try
            {
                if (cmd == "texto") Enviar(42, new Escritor().Texto(resto).Pronto());
                else if (cmd == "aviso") Aviso(0, resto);
                else if (cmd == "erro") { Enviar(33, Encoding.UTF8.GetBytes(resto)); fim = true; s.Close(); }
                else if (cmd == "arquivos")
                {
                    Escritor w = new Escritor();
                    int n = 0, pastas = 0;
                    foreach (string p in resto.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (Directory.Exists(p)) pastas++;
                        else if (File.Exists(p)) { w.Texto(Path.GetFullPath(p)).Long(new FileInfo(p).Length); n++; }
                    }
                    byte[] lista = w.Pronto();
                    Enviar(43, new Escritor().Int(n).Bytes(lista, 0, lista.Length).Int(pastas).Pronto());
                }
                else Console.WriteLine("Comandos: texto <texto> | arquivos <caminho> ... | aviso <texto> | erro <texto>");
            }
            catch (Exception e) { Console.WriteLine("[" + cliente.Id + "] " + e.Message); }
        }

        // Manda um quadro novo sempre que o estado muda, no máximo a cada 150 ms, e ao menos um por
        // segundo mesmo sem mudança, como o programa real, que nunca fica calado.
        void Quadros()
        {
            try
            {
                DateTime ultimo = DateTime.MinValue;
                while (!fim)
                {
                    if (sujo || DateTime.Now - ultimo >= TimeSpan.FromSeconds(1))
                    {
                        sujo = false;
                        ultimo = DateTime.Now;
                        byte[] png = Desenhar();
                        Rectangle t = Tela();
                        Enviar(31, new Escritor().Int(0).Int(0).Int(t.Width).Int(t.Height).Bytes(png, 0, png.Length).Pronto());
                    }
                    Thread.Sleep(150);
                }
            }
            catch (Exception) { }
        }

        byte[] Desenhar()
        {
            Rectangle t = Tela();
            using (Bitmap bmp = new Bitmap(t.Width, t.Height))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font f = new Font(FontFamily.GenericSansSerif, 14))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(monitor == 0 ? Color.FromArgb(20, 70, 120) : Color.FromArgb(60, 90, 40));
                StringBuilder sb = new StringBuilder();
                lock (this)
                {
                    sb.AppendLine("Cliente: " + cliente.Nome + "  (ID " + cliente.Id + ")");
                    sb.AppendLine("Monitor: " + (monitor < 0 ? "todos" : (monitor + 1).ToString()) + "  " + t.Width + "x" + t.Height);
                    sb.AppendLine("Mouse: " + mouseX + "," + mouseY + "   Último clique: " + clique + "   Roda: " + roda);
                    sb.AppendLine("Cursor remoto: " + (cursor ? "sim" : "não") + "   Alta qualidade: " + (qualidade ? "sim" : "não"));
                    sb.AppendLine("Área de transferência: " + clip + " " + colando);
                    sb.AppendLine("Arquivos recebidos: " + string.Join(", ", recebidos.ToArray()));
                    sb.AppendLine("Digitado: " + digitado);
                }
                g.DrawString(sb.ToString(), f, Brushes.White, new RectangleF(20, 20, t.Width - 40, t.Height - 40));
                int x = mouseX, y = mouseY;
                using (Pen p = new Pen(Color.Red, 3))
                {
                    g.DrawLine(p, x - 12, y, x + 12, y);
                    g.DrawLine(p, x, y - 12, x, y + 12);
                }
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }
}
