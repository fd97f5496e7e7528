/*
 * One TCP connection to the central at Config.Endereco:Config.Porta. Requests and replies are JSON
 * objects, one per line. LerLinha reads byte by byte up to the '\n' and never past it, because
 * after "conectar" the same stream carries the session. Fluxo is the socket's own stream, with
 * no buffering, so the session thread can read while other threads write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ZalnoRel
{
    internal class Conexao : IDisposable
    {
        private readonly TcpClient tcp;
        public readonly NetworkStream Fluxo;

        private Conexao(TcpClient tcp)
        {
            this.tcp = tcp;
            Fluxo = tcp.GetStream();
        }

        // Abre a conexão com a central, esperando no máximo tempoMs para conectar e para cada leitura.
        public static Conexao Abrir(int tempoMs)
        {
            string endereco = Config.Endereco;
            TcpClient tcp = new TcpClient();
            try
            {
                IAsyncResult r = tcp.BeginConnect(endereco, Config.Porta, null, null);
                if (!r.AsyncWaitHandle.WaitOne(tempoMs)) throw new TimeoutException();
                tcp.EndConnect(r);
            }
            catch (Exception e)
            {
                tcp.Close();
                throw new Exception("Não foi possível conectar à central (" + endereco + ":" + Config.Porta + "): " + e.Message);
            }
            tcp.NoDelay = true;
            Conexao c = new Conexao(tcp);
            c.Fluxo.ReadTimeout = tempoMs;
            c.Fluxo.WriteTimeout = tempoMs;
            return c;
        }

        public void EnviarLinha(Dictionary<string, object> msg)
        {
            byte[] b = Encoding.UTF8.GetBytes(Json.Escrever(msg) + "\n");
            Fluxo.Write(b, 0, b.Length);
            Fluxo.Flush();
        }

        public Dictionary<string, object> LerLinha()
        {
            return LerLinha(1024 * 1024);
        }

        public Dictionary<string, object> LerLinha(int limite)
        {
            MemoryStream ms = new MemoryStream();
            while (true)
            {
                int b = Fluxo.ReadByte();
                if (b < 0) throw new IOException("A central encerrou a conexão.");
                if (b == '\n') break;
                if (ms.Length >= limite) throw new IOException("Resposta da central grande demais.");
                ms.WriteByte((byte)b);
            }
            return Json.Ler(Encoding.UTF8.GetString(ms.ToArray()));
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}
