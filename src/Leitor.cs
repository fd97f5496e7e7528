/*
 * Reads the body of a message from the client field by field: little-endian Int and Long, a
 * single Byte, and Texto as an Int byte count followed by that many UTF-8 bytes. Posicao and
 * Restante let a caller take the raw bytes that follow the fields it read.
 */
using System;
using System.IO;
using System.Text;

namespace ZalnoRel
{
    internal class Leitor
    {
        public readonly byte[] Dados;
        public int Posicao;

        public Leitor(byte[] dados)
        {
            Dados = dados;
        }

        public int Restante { get { return Dados.Length - Posicao; } }

        private int Avancar(int n)
        {
            if (n < 0 || n > Restante) throw new EndOfStreamException();
            int p = Posicao;
            Posicao += n;
            return p;
        }

        public int Int() { return BitConverter.ToInt32(Dados, Avancar(4)); }
        public long Long() { return BitConverter.ToInt64(Dados, Avancar(8)); }
        public byte Byte() { return Dados[Avancar(1)]; }

        public string Texto()
        {
            int n = Int();
            return Encoding.UTF8.GetString(Dados, Avancar(n), n);
        }
    }
}
