/*
 * Borderless, centred splash window that closes itself through TimerUtils once loaded.
 */
using System;
using System.Windows.Forms;

namespace Zaldalor.SECSFlow.View
{
    public partial class Splash : Form
    {
        public Splash()
        {
            InitializeComponent();
        }

        private void Splash_Load(object sender, EventArgs e)
        {
            // Close is scheduled to run once after a delay of 1000.
            Zaldalor.Quartz.TimerUtils.Once(1000, Close);
        }
    }
}
