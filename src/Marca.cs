/*
 * Supplies the program's branding and shared UI helpers. Theme colours are read from Config on
 * every access, while the logo and window icon are loaded once, on first use. Cabecalho combines
 * them into a header panel, sizing the logo to the available width and shrinking text with
 * FonteQueCabe. The forms use Escalar, Botao and the fixed colours for a consistent look.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ZalnoRel
{
    // Aparência do software (logo e cores), separada da ferramenta: as cores saem do
    // servidor.cfg, a logo vem embarcada do arquivo logo.png.
    internal static class Marca
    {
        private static Image logo;
        private static Icon icone;
        private static bool carregado = false;

        public static Color Tema { get { return Config.Cor("cor", Color.White); } }
        public static Color Texto { get { return Config.Cor("cor_texto", Color.FromArgb(43, 94, 137)); } }
        public static Color Destaque { get { return Config.Cor("cor_destaque", Color.FromArgb(73, 152, 43)); } }

        private static void Carregar()
        {
            if (carregado) return;
            // The flag is set before loading, so a missing or unreadable logo or icon is tried
            // only once and then stays null.
            carregado = true;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
                    if (s != null)
                        using (Image img = Image.FromStream(s))
                            logo = new Bitmap(img);
            }
            catch { }
            // The icon is taken from the program's own executable.
            try { icone = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }
        }

        public static Image Logo { get { Carregar(); return logo; } }
        public static Icon Icone { get { Carregar(); return icone; } }

        // Cabeçalho padrão: barrinha da cor de destaque por baixo, logo (se houver) e
        // título/subtítulo - na cor escolhida e na cor secundária do design.
        public static Panel Cabecalho(int largura, string titulo, string subtitulo)
        {
            Panel p = new Panel();
            p.Size = new Size(largura, 92);
            p.Location = new Point(0, 0);
            p.BackColor = Tema;

            Panel barra = new Panel();
            barra.Dock = DockStyle.Bottom;
            barra.Height = 5;
            barra.BackColor = Destaque;
            p.Controls.Add(barra);

            int x = 16;
            if (Logo != null)
            {
                PictureBox pb = new PictureBox();
                int h = 66;
                // Width follows the logo's aspect ratio at 66 px height, capped at 180 px and 40%
                // of the header width. For example, a 400x200 logo in a 500-wide header gives
                // min(180, 200, 132) = 132.
                int w = Math.Min(Math.Min(180, largura * 40 / 100), (int)(Logo.Width * ((float)h / Logo.Height)));
                pb.Size = new Size(w, h);
                pb.Location = new Point(12, 10);
                pb.SizeMode = PictureBoxSizeMode.Zoom;
                pb.Image = Logo;
                pb.BackColor = Color.Transparent;
                p.Controls.Add(pb);
                // With that logo, the text starts at 12 + 132 + 14 = 158, and maxW becomes largura
                // - 168.
                x = pb.Right + 14;
            }

            int maxW = largura - x - 10;

            Label lt = new Label();
            lt.Text = titulo;
            lt.Font = FonteQueCabe(titulo, 16, 9, FontStyle.Bold, maxW);
            lt.ForeColor = Texto;
            lt.BackColor = Color.Transparent;
            lt.AutoSize = true;
            lt.Location = new Point(x, 14);
            p.Controls.Add(lt);

            Label ls = new Label();
            ls.Text = subtitulo;
            ls.Font = FonteQueCabe(subtitulo, 10, 7, FontStyle.Regular, maxW);
            ls.ForeColor = Color.FromArgb(100, 100, 100);
            ls.BackColor = Color.Transparent;
            ls.AutoSize = true;
            ls.Location = new Point(x + 2, 50);
            p.Controls.Add(ls);

            return p;
        }

        // Escolhe o maior tamanho da fonte (protegido pelo mínimo) em que o texto cabe
        // em pixels reais, descontando a escala de resolução - o MeasureText mede em
        // pixels de dispositivo e a Font é em unidades que dependem do DPI do monitor.
        public static Font FonteQueCabe(string texto, float maior, float menor, FontStyle estilo, int largura)
        {
            float escalaDpi = 1f;
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    escalaDpi = g.DpiX / 96f;
            }
            catch { }
            // Tries sizes from maior downward in 0.5-point steps. For 16 down to 9, it returns the
            // first size that fits, or 9 even if that doesn't fit, and never goes below menor. The
            // caller owns the returned font.
            for (float tam = maior; ; tam -= 0.5f)
            {
                Font f = new Font("Segoe UI", tam, estilo);
                int w = TextRenderer.MeasureText(texto, f).Width;
                // Dividing by the DPI scale compares in 96-DPI pixels: at 144 DPI, a measured 300
                // px counts as 200.
                if (w / escalaDpi <= largura || tam - 0.5f < menor) return f;
                f.Dispose();
            }
        }

        public static void Escalar(Form f)
        {
            // Layout values in the forms are written for 96 DPI and are scaled by the system's
            // DPI.
            f.AutoScaleDimensions = new SizeF(96f, 96f);
            f.AutoScaleMode = AutoScaleMode.Dpi;
        }

        /// <summary>
        /// Builds a flat, borderless button with white bold text; the caller sets its position and
        /// click handler.
        /// </summary>
        public static Button Botao(string texto, Color cor, int larg, int alt)
        {
            return new Button
            {
                Text = texto, Size = new Size(larg, alt),
                FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 },
                BackColor = cor, ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// These colours are fixed, unlike Tema, Texto and Destaque, which come from the
        /// configuration.
        /// </summary>
        public static readonly Color Fundo = Color.FromArgb(30, 34, 40);
        public static readonly Color Barra = Color.FromArgb(45, 50, 58);
        public static readonly Color Verde = Color.FromArgb(46, 160, 67);
        public static readonly Color Cinza = Color.FromArgb(110, 110, 110);
    }
}
