using System.Drawing;
using System.Windows.Forms;

namespace Dazzle.Launcher
{
    /// <summary>
    /// A small window that names the app being launched and offers to cancel the launch.
    /// </summary>
    class LaunchProgressUI : Form
    {
        private bool cancelled;

        public LaunchProgressUI(string appId)
        {
            Text = "Launching";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(280, 80);
            var cancel = new Button { Text = "Cancel", Location = new Point(12, 44) };
            cancel.Click += (sender, e) => cancelled = true;
            Controls.Add(new Label { Text = "Launching " + appId, AutoSize = true, Location = new Point(12, 14) });
            Controls.Add(cancel);
        }

        /// <summary>
        /// True once Cancel was pressed; clicks still waiting are handled first.
        /// </summary>
        public bool Cancelled
        {
            get
            {
                Application.DoEvents();
                return cancelled;
            }
        }
    }
}
