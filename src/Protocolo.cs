/*
 * Byte-level pieces of the session protocol shared by the technician and the client: the fixed
 * signature of the challenge, the key derived from the client's password and the answer to the
 * challenge, exact reads from a stream, and the 9-byte input message (tipo, a, b). Integers are
 * little-endian.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalnoRel
{
    internal static class Protocolo
    {
        // Os 4 primeiros bytes do desafio do cliente.
        public static readonly byte[] Assinatura = { 0x5A, 0x52, 0x45, 0x4C };

        public static byte[] Chave(string senha)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(senha));
        }

        public static byte[] Resposta(byte[] chave, byte[] desafio)
        {
            using (HMACSHA256 hmac = new HMACSHA256(chave))
                return hmac.ComputeHash(desafio);
        }

        public static void LerExato(Stream s, byte[] buf, int inicio, int n)
        {
            while (n > 0)
            {
                int lidos = s.Read(buf, inicio, n);
                if (lidos <= 0) throw new EndOfStreamException();
                inicio += lidos;
                n -= lidos;
            }
        }

        public static int LerInt(Stream s)
        {
            byte[] b = new byte[4];
            LerExato(s, b, 0, 4);
            return BitConverter.ToInt32(b, 0);
        }

        public static byte[] Entrada(byte tipo, int a, int b)
        {
            byte[] msg = new byte[9];
            msg[0] = tipo;
            Array.Copy(BitConverter.GetBytes(a), 0, msg, 1, 4);
            Array.Copy(BitConverter.GetBytes(b), 0, msg, 5, 4);
            return msg;
        }
    }
}
