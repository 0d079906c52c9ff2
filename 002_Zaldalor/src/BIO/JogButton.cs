using System;
using System.Windows.Forms;
using Zaldalor.Quartz;

namespace Zaldalor.BIO {
  /// <summary>
  /// Runs the linked action every ms milliseconds while the button is held, and stops on release or
  /// when the pointer leaves.
  /// </summary>
  public class JogButton {
    private CbTimer t0 = new CbTimer();
    private TAction m0;
    int ms=100;
    public void Link(Button b, TAction method, int millis) {
      m0 = method;
      // Zero or negative keeps the 100 ms default.
      if (millis > 0) { ms = millis; }
      b.MouseDown += b_MouseDown;
      b.MouseUp += b_MouseUp;
      b.MouseLeave += b_MouseLeave;
    }

    void b_MouseLeave(object sender, EventArgs e) {
      t0.Stop();
    }

    void b_MouseUp(object sender, MouseEventArgs e) {
      t0.Stop();
    }

    void b_MouseDown(object sender, MouseEventArgs e) {
      t0.Repeat(m0, ms);
    }
  }
}
