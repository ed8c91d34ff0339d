/*
 * WinForms dialog for choosing a port name and its basic settings. The constructor fills the lists
 * from the enums and from the machine's port names. On load the current values are saved into
 * portName and settings; Cancel writes them back, and OK closes with OK only if something differs
 * from them.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Garvevex.SerialComm
{
	public class SerialPortDlg : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnOk;
		protected System.Windows.Forms.Label lblPortName;
		protected System.Windows.Forms.Label lblBaudRate;
		protected System.Windows.Forms.Label lblDataBits;
		protected System.Windows.Forms.Label lblParity;
		protected System.Windows.Forms.Label lblStopBits;
		private System.Windows.Forms.ComboBox cbPortName;
		private System.Windows.Forms.ComboBox cbBaudRate;
		private System.Windows.Forms.ComboBox cbDataBits;
		private System.Windows.Forms.ComboBox cbParity;
		private System.Windows.Forms.ComboBox cbStopBits;

		/// <summary>
		/// Load-time snapshot, which OnCancel restores and OnOk compares against.
		/// </summary>
		protected string portName;
		protected BasicPortSettings settings;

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
			this.lblPortName = new System.Windows.Forms.Label();
			this.cbPortName = new System.Windows.Forms.ComboBox();
			this.lblBaudRate = new System.Windows.Forms.Label();
			this.cbBaudRate = new System.Windows.Forms.ComboBox();
			this.lblDataBits = new System.Windows.Forms.Label();
			this.cbDataBits = new System.Windows.Forms.ComboBox();
			this.lblParity = new System.Windows.Forms.Label();
			this.cbParity = new System.Windows.Forms.ComboBox();
			this.lblStopBits = new System.Windows.Forms.Label();
			this.cbStopBits = new System.Windows.Forms.ComboBox();
			this.SuspendLayout();
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(144, 171);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 6;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.OnCancel);
			// 
			// btnOk
			// 
			this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOk.Location = new System.Drawing.Point(63, 171);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(75, 23);
			this.btnOk.TabIndex = 5;
			this.btnOk.Text = "Ok";
			this.btnOk.UseVisualStyleBackColor = true;
			this.btnOk.Click += new System.EventHandler(this.OnOk);
			// 
			// lblPortName
			// 
			this.lblPortName.AutoSize = true;
			this.lblPortName.Location = new System.Drawing.Point(29, 30);
			this.lblPortName.Name = "lblPortName";
			this.lblPortName.Size = new System.Drawing.Size(29, 13);
			this.lblPortName.TabIndex = 30;
			this.lblPortName.Text = "Port:";
			// 
			// cbPortName
			// 
			this.cbPortName.FormattingEnabled = true;
			this.cbPortName.Location = new System.Drawing.Point(97, 27);
			this.cbPortName.Name = "cbPortName";
			this.cbPortName.Size = new System.Drawing.Size(95, 21);
			this.cbPortName.TabIndex = 0;
			// 
			// lblBaudRate
			// 
			this.lblBaudRate.AutoSize = true;
			this.lblBaudRate.Location = new System.Drawing.Point(29, 56);
			this.lblBaudRate.Name = "lblBaudRate";
			this.lblBaudRate.Size = new System.Drawing.Size(61, 13);
			this.lblBaudRate.TabIndex = 31;
			this.lblBaudRate.Text = "Baud rate:";
			// 
			// cbBaudRate
			// 
			this.cbBaudRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbBaudRate.FormattingEnabled = true;
			this.cbBaudRate.Location = new System.Drawing.Point(97, 53);
			this.cbBaudRate.Name = "cbBaudRate";
			this.cbBaudRate.Size = new System.Drawing.Size(95, 21);
			this.cbBaudRate.TabIndex = 1;
			// 
			// lblDataBits
			// 
			this.lblDataBits.AutoSize = true;
			this.lblDataBits.Location = new System.Drawing.Point(29, 82);
			this.lblDataBits.Name = "lblDataBits";
			this.lblDataBits.Size = new System.Drawing.Size(53, 13);
			this.lblDataBits.TabIndex = 32;
			this.lblDataBits.Text = "Data bits:";
			// 
			// cbDataBits
			// 
			this.cbDataBits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbDataBits.FormattingEnabled = true;
			this.cbDataBits.Location = new System.Drawing.Point(97, 79);
			this.cbDataBits.Name = "cbDataBits";
			this.cbDataBits.Size = new System.Drawing.Size(95, 21);
			this.cbDataBits.TabIndex = 2;
			// 
			// lblParity
			// 
			this.lblParity.AutoSize = true;
			this.lblParity.Location = new System.Drawing.Point(29, 108);
			this.lblParity.Name = "lblParity";
			this.lblParity.Size = new System.Drawing.Size(36, 13);
			this.lblParity.TabIndex = 33;
			this.lblParity.Text = "Parity:";
			// 
			// cbParity
			// 
			this.cbParity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbParity.FormattingEnabled = true;
			this.cbParity.Location = new System.Drawing.Point(97, 105);
			this.cbParity.Name = "cbParity";
			this.cbParity.Size = new System.Drawing.Size(95, 21);
			this.cbParity.TabIndex = 3;
			// 
			// lblStopBits
			// 
			this.lblStopBits.AutoSize = true;
			this.lblStopBits.Location = new System.Drawing.Point(29, 134);
			this.lblStopBits.Name = "lblStopBits";
			this.lblStopBits.Size = new System.Drawing.Size(52, 13);
			this.lblStopBits.TabIndex = 34;
			this.lblStopBits.Text = "Stop bits:";
			// 
			// cbStopBits
			// 
			this.cbStopBits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbStopBits.FormattingEnabled = true;
			this.cbStopBits.Location = new System.Drawing.Point(97, 131);
			this.cbStopBits.Name = "cbStopBits";
			this.cbStopBits.Size = new System.Drawing.Size(95, 21);
			this.cbStopBits.TabIndex = 4;
			// 
			// SerialPortDlg
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(231, 206);
			this.Controls.Add(this.lblStopBits);
			this.Controls.Add(this.cbStopBits);
			this.Controls.Add(this.lblParity);
			this.Controls.Add(this.cbParity);
			this.Controls.Add(this.lblDataBits);
			this.Controls.Add(this.cbDataBits);
			this.Controls.Add(this.lblBaudRate);
			this.Controls.Add(this.cbBaudRate);
			this.Controls.Add(this.lblPortName);
			this.Controls.Add(this.cbPortName);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOk);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SerialPortDlg";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Port Settings";
			this.Load += new System.EventHandler(this.OnFormLoad);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		public string PortName
		{
			get
			{
				return cbPortName.Text;
			}
			set
			{
				cbPortName.Text = value;
			}
		}

		/// <summary>
		/// A new BasicPortSettings from the chosen values; setting it selects the given ones.
		/// </summary>
		public BasicPortSettings Settings
		{
			get
			{
				BasicPortSettings value = new BasicPortSettings();
				// Each cast unboxes the selected item, so every list needs a selection; a null
				// SelectedItem throws here.
				value.BaudRate = (BaudRates) cbBaudRate.SelectedItem;
				value.ByteSize = (byte) cbDataBits.SelectedItem;
				value.Parity = (Parity) cbParity.SelectedItem;
				value.StopBits = (StopBits) cbStopBits.SelectedItem;
				return value;
			}
			set
			{
				cbBaudRate.SelectedItem = value.BaudRate;
				cbDataBits.SelectedItem = value.ByteSize;
				cbParity.SelectedItem = value.Parity;
				cbStopBits.SelectedItem = value.StopBits;
			}
		}

		public SerialPortDlg()
		{
			InitializeComponent();

			cbPortName.Items.AddRange(System.IO.Ports.SerialPort.GetPortNames());
			foreach (object rate in Enum.GetValues(typeof(BaudRates)))
				cbBaudRate.Items.Add(rate);
			// These are boxed bytes, not ints, because the Settings setter selects by equality
			// with a byte, and a boxed int would never equal it.
			cbDataBits.Items.AddRange(new object[] { (byte) 5, (byte) 6, (byte) 7, (byte) 8 });
			foreach (object parity in Enum.GetValues(typeof(Parity)))
				cbParity.Items.Add(parity);
			foreach (object stopBits in Enum.GetValues(typeof(StopBits)))
				cbStopBits.Items.Add(stopBits);

			// Defaults shown when the caller sets no port or settings.
			PortName = "COM1";
			// Goes through the setter, so the lists start on 9600 baud, 8 data bits, no parity and
			// one stop bit.
			Settings = new BasicPortSettings();
		}

		private void OnFormLoad(object sender, System.EventArgs e)
		{
			portName				= PortName;
			settings				= Settings;
		}

		private void OnCancel(object sender, System.EventArgs e)
		{
			// After Cancel, the properties give the load-time values even if the user edited the
			// controls.
			PortName				= portName;
			Settings				= settings;
		}

		/// <summary>
		/// OK only when a value differs from the load-time snapshot.
		/// </summary>
		private void OnOk(object sender, EventArgs e)
		{
			BasicPortSettings current = Settings;

			// Any one changed value makes the result OK; with nothing changed, the button's OK is
			// replaced by Cancel.
			if (PortName			!= portName ||
				current.BaudRate	!= settings.BaudRate ||
				current.ByteSize	!= settings.ByteSize ||
				current.Parity		!= settings.Parity ||
				current.StopBits	!= settings.StopBits)
				DialogResult = DialogResult.OK;
			else
				DialogResult = DialogResult.Cancel;
		}
	}
}
