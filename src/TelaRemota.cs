/*
 * Keeps an off-screen bitmap of the remote screen, patches it with encoded image pieces and scales
 * it into the control when painting. Iniciar sizes the frame and must come before Aplicar, which
 * otherwise ignores pieces. Both may run off the UI thread, so the bitmap and its size are shared
 * under trava, and repaints are coalesced by PedirPintura. Mouse points are mapped back through
 * the same Destino rectangle used for painting and sent with dono.Enviar codes 10 to 13. Keys go
 * to dono.TeclaDown and TeclaUp, with Ctrl+V offered to dono.Colar first.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalnoRel
{
    // Área onde a tela remota é desenhada. Também envia mouse e teclado do operador
    // pela janela. Em vez de um PictureBox, desenha num quadro próprio.
    internal class TelaRemota : Control
    {
        private readonly JanelaRemota dono;
        /// <summary>
        /// Guards quadro, rw and rh between the threads that feed frames and the paint code.
        /// </summary>
        private readonly object trava = new object();
        private Bitmap quadro;
        private int rw, rh;
        /// <summary>
        /// Starting at -1 ensures that the first mouse move is always sent.
        /// </summary>
        private int ultX = -1, ultY = -1;
        private volatile bool repintar;

        public const int ORIGINAL = 0, REDUZIDO = 1, ESTICADO = 2;
        /// <summary>
        /// ORIGINAL draws at 1:1. REDUZIDO shrinks to fit but never enlarges. ESTICADO fills the
        /// control and ignores the aspect ratio.
        /// </summary>
        public int Modo = REDUZIDO;

        // Disparado quando o tamanho da tela remota muda (reconexão com outra resolução):
        // a janela precisa redimensionar junto.
        public MethodInvoker TamanhoMudou;

        public int LarguraRemota { get { return rw; } }
        public int AlturaRemota { get { return rh; } }

        public TelaRemota(JanelaRemota dono)
        {
            this.dono = dono;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            BackColor = Color.Black;
            TabStop = true;
        }

        /// <summary>
        /// Replaces the frame with a black one of the new size. The owner's resize callback is
        /// marshalled to the UI thread; if the handle doesn't exist yet, BeginInvoke throws and the
        /// notice is dropped.
        /// </summary>
        public void Iniciar(int w, int h)
        {
            lock (trava)
            {
                if (quadro != null) quadro.Dispose();
                quadro = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                using (Graphics g = Graphics.FromImage(quadro)) g.Clear(Color.Black);
                rw = w; rh = h;
            }
            try { if (TamanhoMudou != null) BeginInvoke(TamanhoMudou); } catch { }
            PedirPintura();
        }

        /// <summary>
        /// The bytes from inicio to the end of dados must form one image that Image.FromStream can
        /// read. It is drawn unscaled with its top-left corner at (x, y) in remote pixels.
        /// </summary>
        public void Aplicar(int x, int y, byte[] dados, int inicio)
        {
            lock (trava)
            {
                if (quadro == null) return;
                // O SetClip limita o desenho do pedaço ao seu próprio retângulo.
                using (System.IO.MemoryStream st = new System.IO.MemoryStream(dados, inicio, dados.Length - inicio))
                using (Image img = Image.FromStream(st))
                using (Graphics g = Graphics.FromImage(quadro))
                {
                    g.SetClip(new Rectangle(x, y, img.Width, img.Height));
                    g.DrawImage(img, x, y, img.Width, img.Height);
                }
            }
            PedirPintura();
        }

        // Agenda a repintura na thread da interface, sem enfileirar outra se já existir uma
        // pendente. BeginInvoke só agenda, e a thread volta para receber o próximo quadro na hora.
        private void PedirPintura()
        {
            if (repintar) return;
            repintar = true;
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    repintar = false;
                    Invalidate();
                });
            }
            catch { repintar = false; }
        }

        // Retângulo (no controle) onde o quadro remoto cabe, mantendo a proporção e centralizado.
        // Modo ESTICADO desenha no controle todo mesmo deformando.
        private Rectangle Destino()
        {
            // Returns an empty rectangle until a frame size is known or while the control has no
            // area; painting and mouse mapping both treat this as nothing to do.
            if (rw <= 0 || rh <= 0 || Width <= 0 || Height <= 0) return Rectangle.Empty;
            if (Modo == ESTICADO) return new Rectangle(0, 0, Width, Height);
            // Example: a 1920x1080 remote screen in a 960x600 control under REDUZIDO gives a scale
            // of min(1, 0.5, 0.555) = 0.5. That yields 960x540 at (0, 30).
            float esc = (Modo == ORIGINAL) ? 1f : Math.Min(1f, Math.Min((float)Width / rw, (float)Height / rh));
            int lw = (esc >= 1f) ? rw : (int)(rw * esc), lh = (esc >= 1f) ? rh : (int)(rh * esc);
            // In ORIGINAL mode the frame can be larger than the control. Max(0, …) then pins it to
            // the top-left corner instead of a negative offset.
            return new Rectangle(Math.Max(0, (Width - lw) / 2), Math.Max(0, (Height - lh) / 2), lw, lh);
        }

        private bool Converter(Point p, out int x, out int y)
        {
            x = y = 0;
            Rectangle d = Destino();
            if (d.Width <= 0) return false;
            // Using the Destino example above, the point (480, 300) maps to x = 480*1920/960 = 960
            // and y = (300-30)*1080/540 = 540. Clicks in the black bars clamp to the nearest edge.
            // The long cast keeps the multiplication from overflowing.
            x = Math.Max(0, Math.Min(rw - 1, (int)((long)(p.X - d.X) * rw / d.Width)));
            y = Math.Max(0, Math.Min(rh - 1, (int)((long)(p.Y - d.Y) * rh / d.Height)));
            return true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            // Drawing under the lock keeps Aplicar from changing the bitmap halfway through a
            // paint.
            lock (trava)
            {
                Rectangle d = Destino();
                if (quadro == null || d.Width <= 0)
                {
                    TextRenderer.DrawText(e.Graphics, "Aguardando a tela do cliente...", Font,
                        ClientRectangle, Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    return;
                }
                // At 1:1, nearest-neighbour drawing with a half-pixel offset copies pixels without
                // blurring them. Scaled views use bicubic filtering instead.
                if (d.Width == rw && d.Height == rh)
                {
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    e.Graphics.DrawImage(quadro, d.X, d.Y, rw, rh);
                }
                else
                {
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    e.Graphics.DrawImage(quadro, d);
                }
            }
        }

        /// <summary>
        /// Middle maps to 2 and right to 1. Left, and any other button, maps to 0.
        /// </summary>
        private static int Botao(MouseButtons b)
        {
            if (b == MouseButtons.Middle) return 2;
            if (b == MouseButtons.Right) return 1;
            return 0;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int x, y;
            // When the view is shrunk, several control pixels map to the same remote pixel. Only
            // changes in the remote position are sent.
            if (Converter(e.Location, out x, out y) && (x != ultX || y != ultY))
            {
                ultX = x; ultY = y;
                dono.Enviar(10, x, y);
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Taking focus on click sends subsequent keystrokes to this control.
            Focus();
            int x, y;
            if (Converter(e.Location, out x, out y))
            {
                // The position goes out before the press so the press lands on the current point.
                dono.Enviar(10, x, y);
                dono.Enviar(11, Botao(e.Button), 0);
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            int x, y;
            if (Converter(e.Location, out x, out y)) dono.Enviar(10, x, y);
            // The release is sent even when the point can't be mapped, so every press sent has a
            // matching release.
            dono.Enviar(12, Botao(e.Button), 0);
            base.OnMouseUp(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The wheel delta is passed as Windows reports it, in steps of 120 per notch, without
            // a position.
            dono.Enviar(13, e.Delta, 0);
            base.OnMouseWheel(e);
        }

        // Sem isto as setas e o Tab são consumidos pelo Windows Forms para navegar foco,
        // e nunca chegam nas teclas que de fato interessam remotamente.
        protected override bool IsInputKey(Keys keyData) { return true; }

        /// <summary>
        /// Remembers that the Ctrl+V press was kept from the remote side, so that the matching V
        /// release is kept back as well.
        /// </summary>
        private bool colarInterceptado = false;

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // If dono.Colar returns true, the paste is handled locally and the keystroke is not
            // forwarded.
            if (e.KeyCode == Keys.V && e.Control && !e.Alt && dono.Colar(true))
            {
                colarInterceptado = true;
                e.Handled = true; e.SuppressKeyPress = true;
                return;
            }
            dono.TeclaDown((int)e.KeyCode);
            // SuppressKeyPress stops a character event from also being raised for the key.
            e.Handled = true; e.SuppressKeyPress = true;
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.V && colarInterceptado)
            {
                colarInterceptado = false;
                e.Handled = true;
                return;
            }
            dono.TeclaUp((int)e.KeyCode);
            e.Handled = true;
        }

        protected override void OnLostFocus(EventArgs e)
        {
            // Key releases that happen while focus is elsewhere never reach this control, so the
            // owner is told to let go of keys here.
            dono.SoltarTeclas();
            base.OnLostFocus(e);
        }
    }
}
