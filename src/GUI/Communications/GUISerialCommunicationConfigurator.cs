/*
 * Edits the settings of a SerialPort in a modal dialog. On load it lists the system's COM ports
 * and fills each control from Sp, Timeout and NumRetry. On accept it checks the port, stop bits
 * and baud rate, then writes the chosen values back to Sp and the two properties before hiding
 * with DialogResult.OK. Cancel only hides, with DialogResult.Cancel. The caller owns the Sp
 * instance and reads the results after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GUI.Communications
{

    public class GUISerialCommunicationConfigurator : Form
    {
        private System.Windows.Forms.Button btnAccept;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label lblBaudRate;
        private System.Windows.Forms.ComboBox cmbBaudRate;
        /// <summary>
        /// Port object whose settings the dialog edits; Load reads from it and btnAccept_Click
        /// writes back to it. The dialog never opens it and only closes it when it is already open.
        /// </summary>
        private System.IO.Ports.SerialPort sp = new System.IO.Ports.SerialPort();
        private System.ComponentModel.IContainer components = null;

        public GUISerialCommunicationConfigurator()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Callers can swap in another SerialPort or set fields on this one before showing the
        /// dialog; Load reads whichever instance is set at that time.
        /// </summary>
        public System.IO.Ports.SerialPort Sp
        {
            get { return sp; }
            set { sp = value; }
        }

        /// <summary>
        /// Shown in textBox1 and overwritten on accept only when that text parses as an int; the
        /// dialog itself never uses the value.
        /// </summary>
        public int Timeout { get; set; }
        /// <summary>
        /// Shown in textBox2 and, like Timeout, replaced on accept only when the text parses as an
        /// int.
        /// </summary>
        public int NumRetry { get; set; }

        private void GUISerialCommunicationConfigurator_Load(object sender, EventArgs e)
        {
            // The port list is rebuilt from the ports the system reports when the form loads, so a
            // stored PortName that the system no longer lists does not appear in it.
            string[] ArrayComPortsNames = System.IO.Ports.SerialPort.GetPortNames();
            cmbComPort.Items.Clear();
            for (int i = 0; i < ArrayComPortsNames.Length; i++)
            {
                cmbComPort.Items.Add(ArrayComPortsNames[i]);
            }
            if (!(sp.PortName.Equals(String.Empty)))
                cmbComPort.SelectedItem = sp.PortName;

            if (!sp.BaudRate.Equals(String.Empty))
                cmbBaudRate.SelectedItem = sp.BaudRate.ToString();

            dmDatabits.Text = sp.DataBits.ToString();
            // Only 7 selects index 1; any other data-bit count, such as 8, selects index 0.
            dmDatabits.SelectedIndex = ((sp.DataBits == 7) ? 1 : 0);

            // The indices set here are the same ones btnAccept_Click maps back, so index 0 stands
            // for StopBits.None, which accept refuses.
            switch (sp.StopBits)
            {
                case System.IO.Ports.StopBits.None:
                    dmStopBits.Text = "0";
                    dmStopBits.SelectedIndex = 0;
                    break;
                case System.IO.Ports.StopBits.One:
                    dmStopBits.Text = "1";
                    dmStopBits.SelectedIndex = 1;
                    break;
                case System.IO.Ports.StopBits.OnePointFive:
                    dmStopBits.Text = "1.5";
                    dmStopBits.SelectedIndex = 2;
                    break;
                case System.IO.Ports.StopBits.Two:
                    dmStopBits.Text = "2";
                    dmStopBits.SelectedIndex = 3;
                    break;
                default:
                    dmStopBits.Text = "1";
                    dmStopBits.SelectedIndex = 1;
                    break;
            }

            // Parity values other than None, Odd and Even, such as Mark or Space, show as index 0
            // and become None if the dialog is accepted.
            switch (this.Sp.Parity)
            {
                case System.IO.Ports.Parity.None:
                    this.dmParity.SelectedIndex = 0;
                    break;
                case System.IO.Ports.Parity.Odd:
                    this.dmParity.SelectedIndex = 1;
                    break;
                case System.IO.Ports.Parity.Even:
                    this.dmParity.SelectedIndex = 2;
                    break;
                default:
                    this.dmParity.SelectedIndex = 0;
                    break;
            }


            textBox1.Text = this.Timeout.ToString();
            textBox2.Text = this.NumRetry.ToString();

        }

        /// <summary>
        /// Clicking this label acts as the Cancel button.
        /// </summary>
        private void label3_Click(object sender, EventArgs e)
        {
            btnCancel_Click(sender, e);
        }

        /// <summary>
        /// With no port selected, the dialog stays open and nothing on Sp is changed. With 0 stop
        /// bits or no baud rate it stays open too.
        /// </summary>
        private void btnAccept_Click(object sender, EventArgs e)
        {
            if (cmbComPort.SelectedItem == null)
            {
                MessageBox.Show("Please, select a COM Port");
                return;
            } //end if
            // Stop bits and parity are stored on Sp before the baud-rate check below, so a
            // rejected rate still leaves these two changed.
            switch (dmStopBits.SelectedIndex)
            {
                case 0:
                    // SerialPort takes no StopBits.None.
                    MessageBox.Show("Please, select 1, 1.5 or 2 Stop Bits");
                    return;
                case 1:
                    this.Sp.StopBits = System.IO.Ports.StopBits.One;
                    break;
                case 2:
                    this.Sp.StopBits = System.IO.Ports.StopBits.OnePointFive;
                    break;
                case 3:
                    this.Sp.StopBits = System.IO.Ports.StopBits.Two;
                    break;
                default:
                    this.Sp.StopBits = System.IO.Ports.StopBits.One;
                    break;
            }

            switch (dmParity.SelectedIndex)
            {
                case 0:
                    this.Sp.Parity = System.IO.Ports.Parity.None;
                    break;
                case 1:
                    this.Sp.Parity = System.IO.Ports.Parity.Odd;
                    break;
                case 2:
                    this.Sp.Parity = System.IO.Ports.Parity.Even;
                    break;
                default:
                    this.Sp.Parity = System.IO.Ports.Parity.None;
                    break;
            }

            int baudRate;
            // The rate is the selected item or a typed value. Without one the dialog stays open,
            // as SerialPort.BaudRate rejects 0 with ArgumentOutOfRangeException.
            if (!Int32.TryParse(this.cmbBaudRate.Text, out baudRate) || baudRate <= 0)
            {
                MessageBox.Show("Please, select a Baud Rate");
                return;
            }
            this.Sp.BaudRate = baudRate;
            // SerialPort refuses a new PortName while open, so the port is closed first; it is not
            // reopened here.
            if (this.Sp.IsOpen)
            {
                this.Sp.Close();
            }
            this.Sp.PortName = (string)this.cmbComPort.SelectedItem;
            byte data;
            // A data-bit count outside 7..8, or text that is not a number, leaves the current
            // DataBits unchanged.
            if ((byte.TryParse(dmDatabits.Text, out data) == true) && (data >= 7) && (data <= 8))
                this.Sp.DataBits = data;
            int i;
            // Unparsable text keeps the earlier value, so "abc" in textBox1 leaves Timeout as it
            // was; textBox2 and NumRetry follow the same rule.
            if (int.TryParse(this.textBox1.Text, out i) ==true)
                this.Timeout = i;
            if (int.TryParse(this.textBox2.Text, out i) == true)
                this.NumRetry = i;
            // Setting DialogResult makes ShowDialog return OK; Hide keeps the instance and its Sp
            // for the next call.
            this.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.Hide();
        } //end function

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Sp, Timeout and NumRetry keep whatever values they held when Cancel was pressed.
            this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.Hide();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GUISerialCommunicationConfigurator));
            this.btnAccept = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblBaudRate = new System.Windows.Forms.Label();
            this.cmbBaudRate = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.dmParity = new System.Windows.Forms.DomainUpDown();
            this.dmDatabits = new System.Windows.Forms.DomainUpDown();
            this.dmStopBits = new System.Windows.Forms.DomainUpDown();
            this.label4 = new System.Windows.Forms.Label();
            this.cmbComPort = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // btnAccept
            // 
            resources.ApplyResources(this.btnAccept, "btnAccept");
            this.btnAccept.ForeColor = System.Drawing.Color.MediumBlue;
            this.btnAccept.Name = "btnAccept";
            this.btnAccept.UseVisualStyleBackColor = true;
            this.btnAccept.Click += new System.EventHandler(this.btnAccept_Click);
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.ForeColor = System.Drawing.Color.MediumBlue;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lblBaudRate
            // 
            resources.ApplyResources(this.lblBaudRate, "lblBaudRate");
            this.lblBaudRate.ForeColor = System.Drawing.Color.MediumBlue;
            this.lblBaudRate.Name = "lblBaudRate";
            // 
            // cmbBaudRate
            // 
            this.cmbBaudRate.FormattingEnabled = true;
            this.cmbBaudRate.Items.AddRange(new object[] {
            resources.GetString("cmbBaudRate.Items"),
            resources.GetString("cmbBaudRate.Items1"),
            resources.GetString("cmbBaudRate.Items2"),
            resources.GetString("cmbBaudRate.Items3"),
            resources.GetString("cmbBaudRate.Items4"),
            resources.GetString("cmbBaudRate.Items5"),
            resources.GetString("cmbBaudRate.Items6"),
            resources.GetString("cmbBaudRate.Items7")});
            resources.ApplyResources(this.cmbBaudRate, "cmbBaudRate");
            this.cmbBaudRate.Name = "cmbBaudRate";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.ForeColor = System.Drawing.Color.MediumBlue;
            this.label1.Name = "label1";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.ForeColor = System.Drawing.Color.MediumBlue;
            this.label2.Name = "label2";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.ForeColor = System.Drawing.Color.MediumBlue;
            this.label3.Name = "label3";
            this.label3.Click += new System.EventHandler(this.label3_Click);
            // 
            // dmParity
            // 
            this.dmParity.Items.Add(resources.GetString("dmParity.Items"));
            this.dmParity.Items.Add(resources.GetString("dmParity.Items1"));
            this.dmParity.Items.Add(resources.GetString("dmParity.Items2"));
            resources.ApplyResources(this.dmParity, "dmParity");
            this.dmParity.Name = "dmParity";
            // 
            // dmDatabits
            // 
            this.dmDatabits.Items.Add(resources.GetString("dmDatabits.Items"));
            this.dmDatabits.Items.Add(resources.GetString("dmDatabits.Items1"));
            resources.ApplyResources(this.dmDatabits, "dmDatabits");
            this.dmDatabits.Name = "dmDatabits";
            // 
            // dmStopBits
            // 
            this.dmStopBits.Items.Add(resources.GetString("dmStopBits.Items"));
            this.dmStopBits.Items.Add(resources.GetString("dmStopBits.Items1"));
            this.dmStopBits.Items.Add(resources.GetString("dmStopBits.Items2"));
            this.dmStopBits.Items.Add(resources.GetString("dmStopBits.Items3"));
            resources.ApplyResources(this.dmStopBits, "dmStopBits");
            this.dmStopBits.Name = "dmStopBits";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.ForeColor = System.Drawing.Color.MediumBlue;
            this.label4.Name = "label4";
            // 
            // cmbComPort
            // 
            this.cmbComPort.FormattingEnabled = true;
            resources.ApplyResources(this.cmbComPort, "cmbComPort");
            this.cmbComPort.Name = "cmbComPort";
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.ForeColor = System.Drawing.Color.MediumBlue;
            this.label5.Name = "label5";
            // 
            // textBox1
            // 
            resources.ApplyResources(this.textBox1, "textBox1");
            this.textBox1.Name = "textBox1";
            // 
            // label6
            // 
            resources.ApplyResources(this.label6, "label6");
            this.label6.ForeColor = System.Drawing.Color.MediumBlue;
            this.label6.Name = "label6";
            // 
            // textBox2
            // 
            resources.ApplyResources(this.textBox2, "textBox2");
            this.textBox2.Name = "textBox2";
            // 
            // GUISerialCommunicationConfigurator
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.textBox2);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.cmbComPort);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.dmStopBits);
            this.Controls.Add(this.dmDatabits);
            this.Controls.Add(this.dmParity);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnAccept);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.lblBaudRate);
            this.Controls.Add(this.cmbBaudRate);
            this.Name = "GUISerialCommunicationConfigurator";
            this.Load += new System.EventHandler(this.GUISerialCommunicationConfigurator_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        /// <summary>
        /// Its three items map by index to Parity None, Odd and Even in Load and btnAccept_Click.
        /// </summary>
        private System.Windows.Forms.DomainUpDown dmParity;
        private System.Windows.Forms.DomainUpDown dmDatabits;
        /// <summary>
        /// Item order has to match the switches in Load and btnAccept_Click: index 0 None, 1 One, 2
        /// OnePointFive, 3 Two.
        /// </summary>
        private System.Windows.Forms.DomainUpDown dmStopBits;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox cmbComPort;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox textBox2;
        #endregion
    }
}
