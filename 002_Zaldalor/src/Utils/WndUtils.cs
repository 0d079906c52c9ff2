/*
 * Gives a control and its form the same colour as the transparency key; the clickable flag picks
 * magenta (the default) or blue.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Zaldalor.Utils {
    public static class WndUtils {
        public static void Hole(Form form, Control ctrl) {
            Hole(form, ctrl, true);
        }
        public static void Hole(Form form, Control ctrl, bool clickable) {
            Color c = clickable ? Color.Magenta : Color.Blue;
            form.TransparencyKey = ctrl.BackColor = c;
        }
    }
}
