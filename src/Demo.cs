/*
 * Builds a fixed-size dialog, centred on the screen, holding a notice label and an OK button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelroLix.SPC
{
    /// <summary>
    /// The demo notice that Open shows modally before it opens the port.
    /// </summary>
    internal class Demo : Form
    {
        public Demo()
        {
            Label notice = new Label();
            Button ok = new Button();
            notice.Text = "This is a demo version of FTSPCControl.";
            notice.SetBounds(12, 12, 276, 40);
            ok.Text = "OK";
            // A button with DialogResult.OK closes a modal form when clicked; as AcceptButton,
            // Enter or PerformClick does the same.
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(112, 60, 75, 25);
            this.Text = "FTSPCControl";
            this.ClientSize = new Size(300, 97);
            // FixedDialog, with no maximize or minimize box, keeps the dialog at its set size.
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Controls.Add(notice);
            this.Controls.Add(ok);
            this.AcceptButton = ok;
        }
    }
}
