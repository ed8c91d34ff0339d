/*
 * Modal dialog for editing an IP address, a port and a timeout in seconds. On load it snapshots
 * the three text box values; Cancel writes the snapshot back, and Ok validates the numbers and
 * reports OK only when a value differs from the snapshot, otherwise Cancel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Garvevex.SerialComm
{
	public class SerialPortIPDlg : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnOk;
		protected System.Windows.Forms.Label lblIPAddress;
		protected System.Windows.Forms.Label lblIPPort;
		public System.Windows.Forms.TextBox textIPAddress;
		public System.Windows.Forms.TextBox textIPPort;
		private TextBox textTimeout;
		protected Label lblTimeout;

		protected string ipAddress;
		protected int ipPort;
		protected int timeout;

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnOk = new System.Windows.Forms.Button();
			this.lblIPAddress = new System.Windows.Forms.Label();
			this.textIPAddress = new System.Windows.Forms.TextBox();
			this.lblIPPort = new System.Windows.Forms.Label();
			this.textIPPort = new System.Windows.Forms.TextBox();
			this.textTimeout = new System.Windows.Forms.TextBox();
			this.lblTimeout = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(144, 121);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 3;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.OnCancel);
			// 
			// btnOk
			// 
			this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOk.Location = new System.Drawing.Point(63, 121);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(75, 23);
			this.btnOk.TabIndex = 2;
			this.btnOk.Text = "Ok";
			this.btnOk.UseVisualStyleBackColor = true;
			this.btnOk.Click += new System.EventHandler(this.OnOk);
			// 
			// lblIPAddress
			// 
			this.lblIPAddress.AutoSize = true;
			this.lblIPAddress.Location = new System.Drawing.Point(31, 30);
			this.lblIPAddress.Name = "lblIPAddress";
			this.lblIPAddress.Size = new System.Drawing.Size(60, 13);
			this.lblIPAddress.TabIndex = 29;
			this.lblIPAddress.Text = "IP address:";
			// 
			// textIPAddress
			// 
			this.textIPAddress.Location = new System.Drawing.Point(97, 27);
			this.textIPAddress.Name = "textIPAddress";
			this.textIPAddress.Size = new System.Drawing.Size(95, 20);
			this.textIPAddress.TabIndex = 0;
			// 
			// lblIPPort
			// 
			this.lblIPPort.AutoSize = true;
			this.lblIPPort.Location = new System.Drawing.Point(50, 56);
			this.lblIPPort.Name = "lblIPPort";
			this.lblIPPort.Size = new System.Drawing.Size(41, 13);
			this.lblIPPort.TabIndex = 31;
			this.lblIPPort.Text = "IP port:";
			// 
			// textIPPort
			// 
			this.textIPPort.Location = new System.Drawing.Point(97, 53);
			this.textIPPort.Name = "textIPPort";
			this.textIPPort.Size = new System.Drawing.Size(95, 20);
			this.textIPPort.TabIndex = 1;
			// 
			// textTimeout
			// 
			this.textTimeout.Location = new System.Drawing.Point(97, 79);
			this.textTimeout.Name = "textTimeout";
			this.textTimeout.Size = new System.Drawing.Size(95, 20);
			this.textTimeout.TabIndex = 32;
			// 
			// lblTimeout
			// 
			this.lblTimeout.AutoSize = true;
			this.lblTimeout.Location = new System.Drawing.Point(29, 82);
			this.lblTimeout.Name = "lblTimeout";
			this.lblTimeout.Size = new System.Drawing.Size(62, 13);
			this.lblTimeout.TabIndex = 33;
			this.lblTimeout.Text = "Timeout (s):";
			// 
			// SerialPortIPDlg
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(231, 156);
			this.Controls.Add(this.lblTimeout);
			this.Controls.Add(this.textTimeout);
			this.Controls.Add(this.lblIPPort);
			this.Controls.Add(this.textIPPort);
			this.Controls.Add(this.lblIPAddress);
			this.Controls.Add(this.textIPAddress);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOk);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SerialPortIPDlg";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "TCPIP Properties";
			this.Load += new System.EventHandler(this.OnFormLoad);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		public string IPAddress
		{
			get
			{
				return textIPAddress.Text;
			}
			set
			{
				textIPAddress.Text = value;
			}
		}

		public Int32 IPPort
		{
			get
			{
				// Int32.Parse throws a FormatException on empty or non-numeric text.
				return Int32.Parse(textIPPort.Text);
			}
			set
			{
				textIPPort.Text = value.ToString();
			}
		}
		public Int32 Timeout
		{
			get
			{
				// The constructor fills in only the address and the port, so Timeout must be
				// assigned before the form loads, or the parse of empty text in OnFormLoad throws.
				return Int32.Parse(textTimeout.Text);
			}
			set
			{
				textTimeout.Text = value.ToString();
			}
		}

		public SerialPortIPDlg()
		{
            InitializeComponent();
			textIPAddress.Text = "192.168.1.1";
			textIPPort.Text = "3001";
		}

		private void OnFormLoad(object sender, System.EventArgs e)
		{
			ipAddress				= IPAddress;
			ipPort					= IPPort;
			timeout					= Timeout;
		}

		/// <summary>
		/// Restores the load-time snapshot so that callers reading the properties after Cancel see
		/// the old values; the setters turn the ints back into text.
		/// </summary>
		private void OnCancel(object sender, System.EventArgs e)
		{
			IPAddress				= ipAddress;
			IPPort					= ipPort;
			Timeout					= timeout;
		}

		/// <summary>
		/// OK only when a value differs from the load-time snapshot. Non-numeric port or timeout
		/// text is rejected: the dialog stays open.
		/// </summary>
		private void OnOk(object sender, EventArgs e)
		{
			int port, seconds;
			if (!int.TryParse(textIPPort.Text, out port) || !int.TryParse(textTimeout.Text, out seconds))
			{
				DialogResult = DialogResult.None;
				return;
			}

			// OK only if an option has changed
			if (textIPAddress.Text    != ipAddress ||
				port != ipPort ||
				seconds != timeout)
				DialogResult = DialogResult.OK;
			else
				DialogResult = DialogResult.Cancel;
		}
	}
}
