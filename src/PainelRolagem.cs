/*
 * Scrollable container that leaves its scroll position where the user put it when a child gets
 * focus, by reporting the current display location as the scroll target.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZalnoRel
{
    internal class PainelRolagem : Panel
    {
        // O Panel, por padrão, refoca o filho (que é a área da tela remota) e isso puxava
        // a vista de volta para o canto da imagem, anulando a rolagem. Segura esse movimento.
        protected override Point ScrollToControl(Control activeControl)
        {
            return DisplayRectangle.Location;
        }
    }
}
