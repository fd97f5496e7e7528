/*
 * What the tests that need the central share: the stand-in (stubs/Simulador) started on
 * 127.0.0.1:5961 with settings and client folders of its own in a temporary folder, its output
 * kept to be waited on; the program's settings folder moved there too; one UI thread that runs
 * the program's windows; and reflection for the private parts that a user reaches by clicking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZalnoRel
{
    public class Simulacao : IDisposable
    {
        public readonly string Pasta = Path.Combine(Path.GetTempPath(), "zalnorel-testes-" + Guid.NewGuid().ToString("N"));
        public string Loja { get { return Path.Combine(Pasta, "loja"); } }
        readonly Process sim;
        readonly List<string> saida = new List<string>();
        static Control dono;

        public Simulacao()
        {
            Directory.CreateDirectory(Pasta);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Pasta, "config"));
            File.WriteAllText(Path.Combine(Pasta, "simulador.cfg"),
                "porta=5961\ntecnico=suporte|1234|Suporte Técnico|todos\ntecnico=ana|abcd|Ana Souza|\n" +
                "cliente=111222333|Loja Teste|loja123|online|loja\ncliente=444555666|Filial|f|offline|filial\n");
            sim = Process.Start(new ProcessStartInfo("mono", "Simulador.exe \"" + Path.Combine(Pasta, "simulador.cfg") + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            sim.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) { lock (saida) saida.Add(e.Data ?? ""); };
            sim.BeginOutputReadLine();
            Assert.True(Esperar(() => Tem("ouvindo")), "o simulador não iniciou");
            Central.Login("suporte", "1234");
            if (dono == null)
            {
                ManualResetEvent pronto = new ManualResetEvent(false);
                Thread t = new Thread(delegate ()
                {
                    dono = new Control();
                    dono.CreateControl();
                    IntPtr h = dono.Handle;
                    pronto.Set();
                    Application.Run();
                });
                t.SetApartmentState(ApartmentState.STA);
                t.IsBackground = true;
                t.Start();
                pronto.WaitOne();
            }
        }

        public void Dispose()
        {
            try { sim.Kill(); } catch { }
        }

        // Uma linha para a "pessoa no cliente" (entrada padrão do simulador).
        public void Digitar(string linha)
        {
            sim.StandardInput.WriteLine(linha);
            sim.StandardInput.Flush();
        }

        public bool Tem(string trecho)
        {
            lock (saida) return saida.Exists(l => l.Contains(trecho));
        }

        public static bool Esperar(Func<bool> condicao, int ms = 15000)
        {
            for (DateTime fim = DateTime.Now.AddMilliseconds(ms); DateTime.Now < fim; Thread.Sleep(100))
                if (condicao()) return true;
            return condicao();
        }

        // Roda na thread dos formulários.
        public static T Na<T>(Func<T> f) { return (T)dono.Invoke(f); }
        public static void Na(Action a) { dono.Invoke(a); }
        public static void Depois(Action a) { dono.BeginInvoke(a); }
        public static bool EsperarNa(Func<bool> condicao, int ms = 15000) { return Esperar(() => Na(condicao), ms); }

        public static T Formulario<T>() where T : Form
        {
            T f = null;
            EsperarNa(() => (f = (T)Application.OpenForms.Cast<Form>().LastOrDefault(x => x is T)) != null);
            Assert.NotNull(f);
            return f;
        }

        public static T Campo<T>(object o, string nome)
        {
            return (T)o.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Chamar(object o, string nome, params object[] args)
        {
            Type t = o as Type ?? o.GetType();
            BindingFlags b = BindingFlags.NonPublic | BindingFlags.Public | (o is Type ? BindingFlags.Static : BindingFlags.Instance);
            foreach (MethodInfo m in t.GetMethods(b))
                if (m.Name == nome && m.GetParameters().Length == args.Length) return m.Invoke(o is Type ? null : o, args);
            throw new MissingMethodException(t.Name, nome);
        }
    }

    // XDG_CONFIG_HOME changes for the whole process (and with it the keys of "remember"), so no
    // other test runs beside these.
    [CollectionDefinition("Simulador", DisableParallelization = true)]
    public class ColecaoSimulador : ICollectionFixture<Simulacao> { }
}
