/*
 * Drives the three dialogs through ShowDialog as a user would, then checks the result they return
 * and the values their properties hold afterwards. Each test changes controls, found by name, once
 * the dialog is up and then clicks a button. Every dialog must therefore close from that action,
 * or the test never returns.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Xunit;

namespace Garvevex.SerialComm.Tests {
  public class DialogTests {
    /// <summary>
    /// Shows the dialog as a caller does and, once it is up, acts on it as a user would.
    /// </summary>
    static DialogResult Show(Form dialog, Action act) {
      // BeginInvoke posts act to the message queue, so it runs inside the modal loop that
      // ShowDialog starts rather than during the Shown event itself.
      dialog.Shown += (sender, e) => dialog.BeginInvoke(act);
      return dialog.ShowDialog();
    }

    static T Find<T>(Form dialog, string name) where T : Control {
      // Searches nested controls too. An unknown name leaves the array empty, and indexing it
      // throws.
      return (T) dialog.Controls.Find(name, true)[0];
    }

    static void Click(Form dialog, string name) {
      Find<Button>(dialog, name).PerformClick();
    }

    static ModemDlg NewModemDlg() {
      ModemDlg dialog = new ModemDlg();
      // The tests expect the first entry of each list to be the current value when the dialog is
      // shown.
      dialog.PhoneNumbers = new ArrayList { "5551111", "5552222", "5553333" };
      dialog.InitStrings = new ArrayList { "AT&F", "ATZ" };
      dialog.ConnectTimeout = 60;
      return dialog;
    }

    [Fact]
    public void ModemDlgOkKeepsTheChosenNumberFirstAndAnswersOkOnlyOnAChange() {
      using (ModemDlg dialog = NewModemDlg()) {
        DialogResult result = Show(dialog, () => {
          Find<ComboBox>(dialog, "cbPhoneNumber").SelectedIndex = 2;
          Click(dialog, "btnOk");
        });
        Assert.Equal(DialogResult.OK, result);
        Assert.Equal("5553333", dialog.PhoneNumber);
        // The chosen number moves to the front and the others keep their order: choosing index 2
        // of 5551111, 5552222, 5553333 gives 5553333, 5551111, 5552222.
        Assert.Equal(new ArrayList { "5553333", "5551111", "5552222" }, dialog.PhoneNumbers);
      }

      using (ModemDlg dialog = NewModemDlg()) {
        Assert.Equal(DialogResult.Cancel, Show(dialog, () => Click(dialog, "btnOk")));
      }
    }

    [Fact]
    public void ModemDlgCancelPutsBackTheLoadedValues() {
      using (ModemDlg dialog = NewModemDlg()) {
        // Starts at -1, so the later check proves that the getter really returned 0 for the text
        // "soon".
        int unreadable = -1;
        DialogResult result = Show(dialog, () => {
          Find<ComboBox>(dialog, "cbPhoneNumber").Text = "5559999";
          Find<TextBox>(dialog, "textConnectTimeout").Text = "soon";
          unreadable = dialog.ConnectTimeout;
          Find<CheckBox>(dialog, "checkUseInitString").Checked = true;
          Click(dialog, "btnCancel");
        });
        Assert.Equal(0, unreadable);
        Assert.Equal(DialogResult.Cancel, result);
        Assert.Equal("5551111", dialog.PhoneNumber);
        Assert.Equal(60, dialog.ConnectTimeout);
        Assert.False(dialog.UseInitString);
        Assert.Equal("AT&F", dialog.InitString);
      }
    }

    [Fact]
    public void ModemDlgPortSettingsOpensTheSerialPortDialog() {
      using (ModemDlg dialog = NewModemDlg()) {
        dialog.dlgSerialPort.PortName = "/dev/ttyS0";
        // Registered before the parent opens the nested dialog, so it runs on that dialog's Shown
        // and closes it with OK.
        dialog.dlgSerialPort.Shown += (sender, e) => dialog.dlgSerialPort.BeginInvoke(new Action(() => {
          dialog.dlgSerialPort.PortName = "/dev/ttyS1";
          Click(dialog.dlgSerialPort, "btnOk");
        }));
        DialogResult result = Show(dialog, () => {
          Click(dialog, "btnPortSettings");
          Click(dialog, "btnOk");
        });
        Assert.Equal("/dev/ttyS1", dialog.dlgSerialPort.PortName);
        Assert.Equal(DialogResult.OK, result);
      }
    }

    [Fact]
    public void SerialPortIPDlgAnswersOkOnlyOnAChange() {
      using (SerialPortIPDlg dialog = new SerialPortIPDlg()) {
        dialog.IPAddress = "127.0.0.1";
        dialog.Timeout = 15;
        DialogResult result = Show(dialog, () => {
          dialog.textIPAddress.Text = "127.0.0.2";
          Click(dialog, "btnOk");
        });
        Assert.Equal(DialogResult.OK, result);
        Assert.Equal("127.0.0.2", dialog.IPAddress);
      }

      using (SerialPortIPDlg dialog = new SerialPortIPDlg()) {
        dialog.Timeout = 15;
        Assert.Equal(DialogResult.Cancel, Show(dialog, () => Click(dialog, "btnOk")));
      }

      using (SerialPortIPDlg dialog = new SerialPortIPDlg()) {
        dialog.Timeout = 15;
        Exception error = null;
        DialogResult afterOk = DialogResult.OK;
        DialogResult result = Show(dialog, () => {
          dialog.textIPPort.Text = "";
          // An empty port field must not make OK throw. The dialog stays open with DialogResult
          // None, so Cancel is still needed to close it.
          error = Record.Exception(() => Click(dialog, "btnOk"));
          afterOk = dialog.DialogResult;
          Click(dialog, "btnCancel");
        });
        Assert.Null(error);
        Assert.Equal(DialogResult.None, afterOk);
        Assert.Equal(DialogResult.Cancel, result);
        // After Cancel, the port reads 3001, the value it held before the field was cleared.
        Assert.Equal(3001, dialog.IPPort);
      }
    }

    [Fact]
    public void SerialPortDlgHandsBackThePortAndRateOnOkOnly() {
      // The same edits run once for each button: OK hands them back, while Cancel restores
      // /dev/ttyS0 and 9600 baud.
      foreach (string button in new[] { "btnOk", "btnCancel" }) {
        using (SerialPortDlg dialog = new SerialPortDlg()) {
          dialog.PortName = "/dev/ttyS0";
          dialog.Settings = new BasicPortSettings();
          DialogResult result = Show(dialog, () => {
            Find<ComboBox>(dialog, "cbPortName").Text = "/dev/ttyUSB0";
            Find<ComboBox>(dialog, "cbBaudRate").SelectedItem = BaudRates.CBR_115200;
            Click(dialog, button);
          });
          bool ok = button == "btnOk";
          Assert.Equal(ok ? DialogResult.OK : DialogResult.Cancel, result);
          Assert.Equal(ok ? "/dev/ttyUSB0" : "/dev/ttyS0", dialog.PortName);
          Assert.Equal(ok ? BaudRates.CBR_115200 : BaudRates.CBR_9600, dialog.Settings.BaudRate);
        }
      }
    }
  }
}
