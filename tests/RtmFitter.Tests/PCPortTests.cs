/*
 * Drives the port dialog that SerialCommunication.configureComm shows, using a WinForms timer that
 * runs queued steps on whichever forms are visible. The tests check what is kept after accept and
 * after cancel, that refused choices bring up a message box and leave the dialog open, and the
 * defaults filled in when a choice is left out. Steps that click return at once, so the modal
 * dialog and any message box are handled by later ticks.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GUI.Controllers;
using Xunit;

namespace RtmFitter.Tests
{
    public class PCPortTests
    {
        /// <summary>
        /// Answers the modal dialogs of one configureComm call: each timer tick runs the next
        /// step on the forms open at that moment (the port dialog first, any message box after).
        /// </summary>
        static void Answer(Action showDialog, params Action<Form[]>[] steps)
        {
            // Steps are used up in order, one per tick that finds a visible form.
            Queue<Action<Form[]>> queue = new Queue<Action<Form[]>>(steps);
            Exception failure = null;
            // A Windows Forms timer ticks through the message loop, which keeps running during the
            // modal ShowDialog inside showDialog. That is how the steps get to act while
            // showDialog blocks.
            Timer timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                Form[] open = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToArray();
                // A tick with no visible form does nothing, so a step only runs once a dialog is
                // up. The 300 ms between ticks gives the previous step's click time to take
                // effect.
                if (open.Length == 0 || queue.Count == 0) return;
                // An exception in a tick would otherwise be lost in the event handler and leave
                // the dialog open. Instead it is stored, the timer stops, and hiding the modal
                // form ends ShowDialog, so the failure is rethrown on the test's thread.
                try { queue.Dequeue()(open); }
                catch (Exception ex) { failure = ex; timer.Stop(); open[0].Hide(); }
            };
            timer.Start();
            showDialog();
            timer.Stop();
            if (failure != null) throw failure;
            // Every queued step must have run; showing fewer dialogs than steps fails here.
            Assert.Empty(queue);
        }

        static T Get<T>(Form f, string name) where T : Control
        {
            // Only direct children of the form are searched, by control name.
            return (T)f.Controls[name];
        }

        static void Click(Form f, string button)
        {
            // BeginInvoke queues the click, so the tick handler returns first. A click that opens
            // a message box would otherwise keep the handler blocked inside that box.
            f.BeginInvoke(new Action(() => Get<Button>(f, button).PerformClick()));
        }

        [Fact]
        public void PCPort_DialogValuesAreSaved_CancelKeepsThem_AndOkWithoutPortStaysOpen()
        {
            SerialCommunication sc = new SerialCommunication();
            AppGlobal.ReadAppSerialPortSetup(sc);
            int timeout = 25, retries = 20;

            Answer(() => sc.configureComm(ref timeout, ref retries),
                dialog =>
                {
                    // The first step clears the port choice and accepts. The second step then sees
                    // the dialog plus a message box and closes the box. The third step finds the
                    // dialog still open, as the only form.
                    Assert.Contains(Device.Line, Get<ComboBox>(dialog[0], "cmbComPort").Items.Cast<string>());
                    Get<ComboBox>(dialog[0], "cmbComPort").SelectedIndex = -1;
                    Click(dialog[0], "btnAccept");
                },
                forms =>
                {
                    Assert.Equal(2, forms.Length);
                    forms.Single(f => f.Name != "GUISerialCommunicationConfigurator").Close();
                },
                forms =>
                {
                    Form dialog = forms.Single();
                    Get<ComboBox>(dialog, "cmbComPort").SelectedItem = Device.Line;
                    Get<ComboBox>(dialog, "cmbBaudRate").SelectedItem = "19200";
                    // Parity index 2, data bits index 1 and stop bits index 3 give Even, 7 and Two
                    // in the expected string at 698. textBox1 holds the timeout and textBox2 the
                    // retries.
                    Get<DomainUpDown>(dialog, "dmParity").SelectedIndex = 2;
                    Get<DomainUpDown>(dialog, "dmDatabits").SelectedIndex = 1;
                    Get<DomainUpDown>(dialog, "dmStopBits").SelectedIndex = 3;
                    Get<TextBox>(dialog, "textBox1").Text = "40";
                    Get<TextBox>(dialog, "textBox2").Text = "5";
                    Click(dialog, "btnAccept");
                });
            Assert.Equal("SP:/dev/ttyUSB_RTM:19200:7:Two:Even", sc.getConfiguration());
            Assert.Equal(new[] { 40, 5 }, new[] { timeout, retries });

            AppGlobal.Timeout = timeout;
            AppGlobal.ReintentosPorTimeout = retries;
            // The chosen setup is saved and read into a new object, which must show the same
            // string, timeout and retries.
            AppGlobal.WriteAppSerialPortSetup(sc);
            Settings.Refresh();
            SerialCommunication saved = new SerialCommunication();
            AppGlobal.ReadAppSerialPortSetup(saved);
            Assert.Equal(sc.getConfiguration(), saved.getConfiguration());
            Assert.Equal(new[] { 40, 5 }, new[] { AppGlobal.Timeout, AppGlobal.ReintentosPorTimeout });

            Answer(() => saved.configureComm(ref timeout, ref retries),
                dialog =>
                {
                    // The dialog opens with the saved baud rate selected. Changes made before
                    // Cancel must not reach the configuration or the timeout.
                    Assert.Equal("19200", Get<ComboBox>(dialog[0], "cmbBaudRate").SelectedItem);
                    Get<ComboBox>(dialog[0], "cmbBaudRate").SelectedItem = "1200";
                    Get<TextBox>(dialog[0], "textBox1").Text = "99";
                    Click(dialog[0], "btnCancel");
                });
            Assert.Equal("SP:/dev/ttyUSB_RTM:19200:7:Two:Even", saved.getConfiguration());
            Assert.Equal(40, timeout);
        }

        [Fact]
        public void PCPort_RefusedChoicesKeepTheDialog_OkWithoutAPortMakesOne_AndTheDialogIsReused()
        {
            SerialCommunication sc = new SerialCommunication();
            // A SerialCommunication with no setup read into it doesn't open.
            Assert.False(sc.open());
            int timeout = 25, retries = 20;
            Action<Form[]> closeMessage = forms =>
            {
                Assert.Equal(2, forms.Length);
                forms.Single(f => f.Name != "GUISerialCommunicationConfigurator").Close();
            };
            Answer(() => sc.configureComm(ref timeout, ref retries),
                dialog =>
                {
                    Get<ComboBox>(dialog[0], "cmbComPort").SelectedItem = Device.Line;
                    // Stop bits index 0 is refused with a message box, and so, in the next step,
                    // is an empty baud rate. In both cases the dialog stays open for the next
                    // step.
                    Get<DomainUpDown>(dialog[0], "dmStopBits").SelectedIndex = 0;
                    Click(dialog[0], "btnAccept");
                },
                closeMessage,
                dialog =>
                {
                    Get<DomainUpDown>(dialog[0], "dmStopBits").SelectedIndex = 1;
                    Get<ComboBox>(dialog[0], "cmbBaudRate").SelectedIndex = -1;
                    Get<ComboBox>(dialog[0], "cmbBaudRate").Text = "";
                    Click(dialog[0], "btnAccept");
                },
                closeMessage,
                dialog =>
                {
                    Get<ComboBox>(dialog[0], "cmbBaudRate").Text = "4800";
                    Get<TextBox>(dialog[0], "textBox1").Text = "30";
                    Click(dialog[0], "btnAccept");
                });
            // The accepted setup takes the typed 4800 baud and stop bits index 1, which reads as
            // One; the other fields keep 8 data bits and no parity. Retries stay at 20 because
            // textBox2 was not touched.
            Assert.Equal("SP:/dev/ttyUSB_RTM:4800:8:One:None", sc.getConfiguration());
            Assert.Equal(new[] { 30, 20 }, new[] { timeout, retries });

            SerialCommunication other = new SerialCommunication();
            // Control.OnClick is protected, so reflection raises label3's Click, queued with
            // BeginInvoke like the button clicks. Afterwards the configuration is still empty.
            Answer(other.configureComm, dialog => dialog[0].BeginInvoke(new Action(() =>
                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Get<Label>(dialog[0], "label3"), new object[] { EventArgs.Empty }))));
            Assert.Equal("", other.getConfiguration());
            Answer(other.configureComm, dialog =>
            {
                Get<ComboBox>(dialog[0], "cmbComPort").SelectedItem = Device.Line;
                Click(dialog[0], "btnAccept");
            });
            // Choosing only the port on this second opening fills in 9600 baud, 8 data bits, one
            // stop bit and no parity.
            Assert.Equal("SP:/dev/ttyUSB_RTM:9600:8:One:None", other.getConfiguration());
        }
    }
}
