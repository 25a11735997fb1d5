using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace StartDriverInstallation
{
    /// <summary>
    /// Wait dialog shown while NGen runs. It closes itself once the NGen process has exited, so
    /// that ShowDialog returns and the driver step follows.
    /// </summary>
    public partial class Form1 : Form
    {
        private Process ngenProcess;

        public Form1(Process p)
        {
            InitializeComponent();
            ngenProcess = p;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            if (ngenProcess.HasExited == true)
            {
                timer1.Enabled = false;
                Close();
            }
        }
    }
}
