/*
 * Builds the payload of a message to the client, in the same layout that Leitor reads: each
 * method appends one field and returns the Escritor, so calls chain; Pronto gives the bytes.
 */
using System;
using System.IO;
using System.Text;

namespace ZalnoRel
{
    internal class Escritor
    {
        private readonly MemoryStream ms = new MemoryStream();

        public Escritor Int(int v) { return Bytes(BitConverter.GetBytes(v), 0, 4); }
        public Escritor Long(long v) { return Bytes(BitConverter.GetBytes(v), 0, 8); }

        public Escritor Texto(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            Int(b.Length);
            return Bytes(b, 0, b.Length);
        }

        public Escritor Bytes(byte[] buf, int inicio, int n)
        {
            ms.Write(buf, inicio, n);
            return this;
        }

        public byte[] Pronto() { return ms.ToArray(); }
    }
}
