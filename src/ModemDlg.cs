/*
 * Modal dialog for a phone number, a connect timeout and an optional init string, with a button
 * that opens a serial port settings dialog. Each combo box is bound to an ArrayList used as a
 * most-recently-used list: values set through PhoneNumber or InitString go to the front, and Ok
 * moves the chosen entry to the front. OnFormLoad snapshots the values, Cancel restores them, and
 * both buttons report OK only when something changed.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Garvevex.SerialComm
{
	/// <summary>
	/// Summary description for modemDlg.
	/// </summary>
	public class ModemDlg : Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnOk;
		public System.Windows.Forms.Label lblInitString;
		public System.Windows.Forms.Label lblPhoneNumber;
		public System.Windows.Forms.CheckBox checkUseInitString;
		private System.Windows.Forms.Button btnPortSettings;
		private System.Windows.Forms.ComboBox cbPhoneNumber;
		private System.Windows.Forms.ComboBox cbInitString;
		public System.Windows.Forms.Label lblConnectTimeout;
		private System.Windows.Forms.TextBox textConnectTimeout;
		private GroupBox gbDestination;
		private GroupBox gbInitString;

		/// <summary>
		/// Backing lists for the two combo boxes; callers may replace them through PhoneNumbers and
		/// InitStrings, and OnOk reorders them in place.
		/// </summary>
		protected ArrayList phoneNumbers;
		protected ArrayList initStrings;

		/// <summary>
		/// Values captured by OnFormLoad, compared against in OnOk and written back by OnCancel.
		/// </summary>
		protected string phoneNumber;
		protected int connectTimeout;
		protected bool useInitString;
		protected string initString;

		public SerialPortDlg dlgSerialPort;

		/// <summary>
		/// Set when the port settings dialog returns OK and never reset, so it stays true for the
		/// life of this form.
		/// </summary>
		private bool portSettingschanged;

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
			this.lblInitString = new System.Windows.Forms.Label();
			this.checkUseInitString = new System.Windows.Forms.CheckBox();
			this.lblPhoneNumber = new System.Windows.Forms.Label();
			this.btnPortSettings = new System.Windows.Forms.Button();
			this.cbPhoneNumber = new System.Windows.Forms.ComboBox();
			this.cbInitString = new System.Windows.Forms.ComboBox();
			this.lblConnectTimeout = new System.Windows.Forms.Label();
			this.textConnectTimeout = new System.Windows.Forms.TextBox();
			this.gbDestination = new System.Windows.Forms.GroupBox();
			this.gbInitString = new System.Windows.Forms.GroupBox();
			this.gbDestination.SuspendLayout();
			this.gbInitString.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(220, 260);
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
			this.btnOk.Location = new System.Drawing.Point(139, 260);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(75, 23);
			this.btnOk.TabIndex = 2;
			this.btnOk.Text = "Ok";
			this.btnOk.UseVisualStyleBackColor = true;
			this.btnOk.Click += new System.EventHandler(this.OnOk);
			// 
			// lblInitString
			// 
			this.lblInitString.AutoSize = true;
			this.lblInitString.Location = new System.Drawing.Point(44, 56);
			this.lblInitString.Name = "lblInitString";
			this.lblInitString.Size = new System.Drawing.Size(52, 13);
			this.lblInitString.TabIndex = 28;
			this.lblInitString.Text = "Init string:";
			// 
			// checkUseInitString
			// 
			this.checkUseInitString.AutoSize = true;
			this.checkUseInitString.Location = new System.Drawing.Point(95, 30);
			this.checkUseInitString.Name = "checkUseInitString";
			this.checkUseInitString.Size = new System.Drawing.Size(89, 17);
			this.checkUseInitString.TabIndex = 0;
			this.checkUseInitString.Text = "Use init string";
			this.checkUseInitString.UseVisualStyleBackColor = true;
			this.checkUseInitString.Click += new System.EventHandler(this.OnCheckInitString);
			// 
			// lblPhoneNumber
			// 
			this.lblPhoneNumber.AutoSize = true;
			this.lblPhoneNumber.Location = new System.Drawing.Point(36, 32);
			this.lblPhoneNumber.Name = "lblPhoneNumber";
			this.lblPhoneNumber.Size = new System.Drawing.Size(79, 13);
			this.lblPhoneNumber.TabIndex = 31;
			this.lblPhoneNumber.Text = "Phone number:";
			// 
			// btnPortSettings
			// 
			this.btnPortSettings.Location = new System.Drawing.Point(87, 85);
			this.btnPortSettings.Name = "btnPortSettings";
			this.btnPortSettings.Size = new System.Drawing.Size(104, 23);
			this.btnPortSettings.TabIndex = 2;
			this.btnPortSettings.Text = "Port Settings...";
			this.btnPortSettings.UseVisualStyleBackColor = true;
			this.btnPortSettings.Click += new System.EventHandler(this.OnBtnPortSettings);
			// 
			// cbPhoneNumber
			// 
			this.cbPhoneNumber.FormattingEnabled = true;
			this.cbPhoneNumber.Location = new System.Drawing.Point(121, 29);
			this.cbPhoneNumber.Name = "cbPhoneNumber";
			this.cbPhoneNumber.Size = new System.Drawing.Size(122, 21);
			this.cbPhoneNumber.TabIndex = 0;
			// 
			// cbInitString
			// 
			this.cbInitString.FormattingEnabled = true;
			this.cbInitString.Location = new System.Drawing.Point(102, 53);
			this.cbInitString.Name = "cbInitString";
			this.cbInitString.Size = new System.Drawing.Size(122, 21);
			this.cbInitString.TabIndex = 1;
			// 
			// lblConnectTimeout
			// 
			this.lblConnectTimeout.AutoSize = true;
			this.lblConnectTimeout.Location = new System.Drawing.Point(36, 59);
			this.lblConnectTimeout.Name = "lblConnectTimeout";
			this.lblConnectTimeout.Size = new System.Drawing.Size(113, 13);
			this.lblConnectTimeout.TabIndex = 35;
			this.lblConnectTimeout.Text = "Connect timeout (sec):";
			// 
			// textConnectTimeout
			// 
			this.textConnectTimeout.Location = new System.Drawing.Point(155, 56);
			this.textConnectTimeout.Name = "textConnectTimeout";
			this.textConnectTimeout.Size = new System.Drawing.Size(39, 20);
			this.textConnectTimeout.TabIndex = 1;
			// 
			// gbDestination
			// 
			this.gbDestination.Controls.Add(this.cbPhoneNumber);
			this.gbDestination.Controls.Add(this.textConnectTimeout);
			this.gbDestination.Controls.Add(this.lblPhoneNumber);
			this.gbDestination.Controls.Add(this.lblConnectTimeout);
			this.gbDestination.Location = new System.Drawing.Point(12, 12);
			this.gbDestination.Name = "gbDestination";
			this.gbDestination.Size = new System.Drawing.Size(278, 102);
			this.gbDestination.TabIndex = 0;
			this.gbDestination.TabStop = false;
			this.gbDestination.Text = "Connect To";
			// 
			// gbInitString
			// 
			this.gbInitString.Controls.Add(this.cbInitString);
			this.gbInitString.Controls.Add(this.lblInitString);
			this.gbInitString.Controls.Add(this.btnPortSettings);
			this.gbInitString.Controls.Add(this.checkUseInitString);
			this.gbInitString.Location = new System.Drawing.Point(12, 120);
			this.gbInitString.Name = "gbInitString";
			this.gbInitString.Size = new System.Drawing.Size(278, 127);
			this.gbInitString.TabIndex = 1;
			this.gbInitString.TabStop = false;
			this.gbInitString.Text = "Configuration";
			// 
			// ModemDlg
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(307, 295);
			this.Controls.Add(this.gbInitString);
			this.Controls.Add(this.gbDestination);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOk);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ModemDlg";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Modem Properties";
			this.Load += new System.EventHandler(this.OnFormLoad);
			this.gbDestination.ResumeLayout(false);
			this.gbDestination.PerformLayout();
			this.gbInitString.ResumeLayout(false);
			this.gbInitString.PerformLayout();
			this.ResumeLayout(false);

		}

		public string PhoneNumber
		{
			get
			{
				return cbPhoneNumber.Text;
			}
			set
			{
				// An empty value, or one already listed, is only shown as text; any other value
				// goes to the front, so list [A,B] with value C becomes [C,A,B].
				if ((value.Length > 0) &&
					(!cbPhoneNumber.Items.Contains(value)))
				{
					phoneNumbers.Insert(0, value);

					// Clearing DataSource before assigning the same list again makes the combo box
					// rebuild its items from the changed ArrayList.
					cbPhoneNumber.DataSource = null;
					cbPhoneNumber.DataSource = phoneNumbers;
				}

				cbPhoneNumber.Text = value;
			}
		}

		public ArrayList PhoneNumbers
		{
			get
			{
				return phoneNumbers;
			}
			set
			{
				phoneNumbers = value;

				// Text that the box already shows and that the new list lacks is added to the end
				// of the list; with no text, the list's first entry is shown.
				if (cbPhoneNumber.Text.Length > 0)
				{
					if (!phoneNumbers.Contains(cbPhoneNumber.Text))
					{
						phoneNumbers.Add(cbPhoneNumber.Text);
					}
				}
				else if (phoneNumbers.Count > 0)
				{
					cbPhoneNumber.Text = phoneNumbers[0].ToString();
				}

				cbPhoneNumber.DataSource = null;
				cbPhoneNumber.DataSource = phoneNumbers;
			}
		}

		public int ConnectTimeout
		{
			get
			{
				int number = 0;
				// TryParse leaves 0 on failure, so empty or non-numeric text reads as 0 seconds.
				int.TryParse(textConnectTimeout.Text, out number);
				return number;
			}
			set
			{
				textConnectTimeout.Text = value.ToString();
			}
		}

		public bool UseInitString
		{
			get
			{
				return checkUseInitString.Checked;
			}
			set
			{
				checkUseInitString.Checked = value;
			}
		}

		public string InitString
		{
			get
			{
				return cbInitString.Text;
			}
			set
			{
				if ((value.Length > 0) &&
					(!cbInitString.Items.Contains(value)))
				{
					initStrings.Insert(0, value);

					cbInitString.DataSource = null;
					cbInitString.DataSource = initStrings;
				}

				cbInitString.Text = value;
			}
		}

		public ArrayList InitStrings
		{
			get
			{
				return initStrings;
			}
			set
			{
				initStrings = value;

				if (cbInitString.Text.Length > 0)
				{
					if (!initStrings.Contains(cbInitString.Text))
					{
						initStrings.Add(cbInitString.Text);
					}
				}
				else if (initStrings.Count > 0)
				{
					cbInitString.Text = initStrings[0].ToString();
				}

				cbInitString.DataSource = null;
				cbInitString.DataSource = initStrings;
			}
		}

		private void OnFormLoad(object sender, System.EventArgs e)
		{
			phoneNumber		= PhoneNumber;
			connectTimeout	= ConnectTimeout;
			useInitString	= UseInitString;
			initString		= InitString;

			cbInitString.Enabled = UseInitString;
		}

		/// <summary>
		/// With [A,B,C] and B chosen the list becomes [B,A,C]; a new value D goes through the
		/// setter and gives [D,A,B,C].
		/// </summary>
		private void OnOk(object sender, EventArgs e)
		{
			if (!PhoneNumbers.Contains(cbPhoneNumber.Text))
			{
				PhoneNumber = cbPhoneNumber.Text;
			}
			else
			{
				PhoneNumbers.Remove(cbPhoneNumber.Text);
				PhoneNumbers.Insert(0, cbPhoneNumber.Text);
			}

			if (!InitStrings.Contains(cbInitString.Text))
			{
				InitString = cbInitString.Text;
			}
			else
			{
				InitStrings.Remove(cbInitString.Text);
				InitStrings.Insert(0, cbInitString.Text);
			}

			// OK only if an option has changed
			if (portSettingschanged ||
				cbPhoneNumber.Text != phoneNumber ||
				ConnectTimeout != connectTimeout ||
				checkUseInitString.Checked != useInitString ||
				cbInitString.Text != initString)
				DialogResult = DialogResult.OK;
			else
				DialogResult = DialogResult.Cancel;
		}

		private void OnBtnPortSettings(object sender, System.EventArgs e)
		{
			if (dlgSerialPort.ShowDialog() == DialogResult.OK)
			{
				portSettingschanged = true;
			}
		}

		private void OnCheckInitString(object sender, System.EventArgs e)
		{
			cbInitString.Enabled = UseInitString;
		}

		private void OnCancel(object sender, System.EventArgs e)
		{
			PhoneNumber			= phoneNumber;
			ConnectTimeout		= connectTimeout;
			UseInitString		= useInitString;
			InitString			= initString;

			// Only the four snapshot values are restored, not the port settings, so an accepted
			// port settings dialog still makes the result OK.
			if (portSettingschanged)
                DialogResult = DialogResult.OK;
            else
                DialogResult = DialogResult.Cancel;
		}

		/// <summary>
		/// The lists must exist before the PhoneNumber and InitString setters run, because those
		/// setters insert into them.
		/// </summary>
		public ModemDlg()
		{
			InitializeComponent();

			phoneNumbers		= new ArrayList();
			initStrings			= new ArrayList();

			cbPhoneNumber.DataSource	= phoneNumbers;
			cbInitString.DataSource		= initStrings;

			dlgSerialPort					= new SerialPortDlg();
			portSettingschanged				= false;
		}
	}
}
