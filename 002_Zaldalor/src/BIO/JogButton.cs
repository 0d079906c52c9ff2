/*
 * Makes a WinForms button act on press-and-hold: MouseDown passes the action and interval to
 * timer.Repeat, and both MouseUp and MouseLeave stop the timer.
 */
using System;
using System.Windows.Forms;
using Zaldalor.Quartz;

namespace Zaldalor.BIO {
  public class JogButton {
    private CbTimer timer = new CbTimer();
    private TAction action;
    int ms=100;
    public void Link(Button b, TAction method, int millis) {
      action = method;
      // A zero or negative interval keeps the 100 ms default.
      if (millis > 0) { ms = millis; }
      b.MouseDown += b_MouseDown;
      b.MouseUp += b_MouseUp;
      b.MouseLeave += b_MouseLeave;
    }

    void b_MouseLeave(object sender, EventArgs e) {
      timer.Stop();
    }

    void b_MouseUp(object sender, MouseEventArgs e) {
      timer.Stop();
    }

    void b_MouseDown(object sender, MouseEventArgs e) {
      timer.Repeat(action, ms);
    }
  }
}
