/*
 * Wires two FTSPCControl components into a small window. The Send button writes the text box
 * through com1, and bytes arriving at com2 are read in its OnReceive handler and listed. The check
 * box drives com1's DTR, and the label reports com2's DSR. Both components sit in the components
 * container, so disposing the form disposes them.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;

namespace SelroLix.SPC.Example
{
    /// <summary>
    /// Two FTSPCControl components on COM1 and COM2, set up the way the designer does: text sent
    /// through COM1 shows up in COM2's list, and COM1's DTR drives COM2's DSR.
    /// </summary>
    public class MainForm : Form
    {
        private IContainer components = new Container();
        private FTSPCControl com1 = new FTSPCControl();
        private FTSPCControl com2 = new FTSPCControl();
        private TextBox text = new TextBox();
        private Button send = new Button();
        private ListBox received = new ListBox();
        private CheckBox dtr = new CheckBox();
        private Label dsr = new Label();

        public MainForm()
        {
            ((ISupportInitialize)this.com1).BeginInit();
            ((ISupportInitialize)this.com2).BeginInit();
            this.components.Add(this.com1);
            this.components.Add(this.com2);
            this.com1.PortName = "COM1";
            this.com1.AutoOpen = true;
            this.com2.PortName = "COM2";
            this.com2.AutoOpen = true;
            this.com2.OnReceive += this.com2_OnReceive;
            this.com2.OnDsr += this.com2_OnDsr;
            this.text.SetBounds(12, 12, 200, 23);
            this.send.SetBounds(220, 11, 75, 25);
            this.send.Text = "Send";
            this.send.Click += this.send_Click;
            this.received.SetBounds(12, 44, 283, 120);
            this.dtr.SetBounds(12, 172, 120, 24);
            this.dtr.Text = "COM1 DTR";
            this.dsr.SetBounds(140, 176, 155, 20);
            this.Controls.AddRange(new Control[] { this.text, this.send, this.received, this.dtr, this.dsr });
            this.AcceptButton = this.send;
            this.ClientSize = new System.Drawing.Size(307, 206);
            this.Text = "FTSPCControl example";
            ((ISupportInitialize)this.com1).EndInit();
            ((ISupportInitialize)this.com2).EndInit();
            // The check box takes com1's current DTR before its handler is attached, so this first
            // sync does not write back to com1.
            this.dtr.Checked = this.com1.Dtr;
            this.dtr.CheckedChanged += this.dtr_CheckedChanged;
            // Called once by hand so the label shows COM2's DSR state before any OnDsr event
            // arrives.
            this.com2_OnDsr(this.com2);
        }

        private void send_Click(object sender, EventArgs e)
        {
            // Encoding.ASCII turns each non-ASCII character into '?', so exactly one byte is sent
            // per character.
            this.com1.WriteArray(Encoding.ASCII.GetBytes(this.text.Text));
        }

        private void com2_OnReceive(object Sender, UInt32 Count)
        {
            byte[] buffer = new byte[Count];
            // ReadArray returns how many bytes it actually stored, and only that many are decoded;
            // e.g. Count 5 with 3 stored lists three characters.
            UInt32 count = this.com2.ReadArray(ref buffer, Count);
            this.received.Items.Add(Encoding.ASCII.GetString(buffer, 0, (int)count));
        }

        private void dtr_CheckedChanged(object sender, EventArgs e)
        {
            this.com1.Dtr = this.dtr.Checked;
        }

        private void com2_OnDsr(object Sender)
        {
            this.dsr.Text = "COM2 DSR: " + (this.com2.Dsr ? "on" : "off");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
