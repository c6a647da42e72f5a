/*
 * xUnit tests that drive a real MainForm and the static USB_Comms against a device on
 * /dev/ttyACM0. xUnit builds a new instance for each test. The constructor clears the shared log,
 * shows the form and starts a thread that answers the file dialog and closes message boxes.
 * Dispose stops that thread, restores slow mode and closes the port and form. USB_Comms state is
 * static and outlives each instance, so every test resets what it relies on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Valralio.Tests
{
    // Runs against the device stand-in that stubs/with-device starts on /dev/ttyACM0.
    public class MainFormTests : IDisposable
    {
        const string DevicePort = "/dev/ttyACM0";
        readonly MainForm form = new MainForm();
        readonly List<string> messages = new List<string>();
        /// <summary>
        /// Path typed into the file dialog; null makes the dialog thread press Cancel.
        /// </summary>
        string dialogAnswer;
        /// <summary>
        /// Volatile so the polling thread sees the write made by Dispose.
        /// </summary>
        volatile bool answering = true;

        public MainFormTests()
        {
            // Static and shared across tests, so it is cleared so that assertions see only this
            // test's entries.
            USB_Comms.programming_log = "";
            // Showing the form raises Load, which fills the port list; DoEvents processes the
            // queued messages.
            form.Show();
            Application.DoEvents();
            // A background thread does not keep the test process alive.
            new Thread(AnswerDialogs) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            answering = false;
            // Restores the mode that UpdateFirmwareFailsWhenLinesGetNoReply switches off.
            USB_Comms.boot_slow_mode = true;
            USB_Comms.Close_Serial_Port();
            form.Close();
        }

        /// <summary>
        /// Searches nested controls; Single throws if the name is missing or matches twice.
        /// </summary>
        T Find<T>(string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        // Fills the file dialog with dialogAnswer ("Open"), or cancels it when that is null; closes message boxes.
        void AnswerDialogs()
        {
            while (answering)
            {
                // Works on a copy, because forms close while the loop runs.
                foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (open is MainForm) continue;
                    // Marshals to the thread that owns the form, which keeps pumping messages
                    // while a modal dialog is open.
                    open.BeginInvoke((Action)(() =>
                    {
                        if (open.Text == "Select Valralio Firmware file:")
                        {
                            var controls = All(open).ToList();
                            if (dialogAnswer != null)
                                controls.OfType<ComboBox>().First(c => c.Text == "").Text = dialogAnswer;
                            string button = dialogAnswer != null ? "Open" : "Cancel";
                            // Ampersands are stripped because mnemonic markers may appear in
                            // button text.
                            controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
                        }
                        else if (open.Visible)
                        {
                            // Any other visible form counts as a message box; its title is
                            // recorded and it is closed.
                            lock (messages) messages.Add(open.Text);
                            open.Close();
                        }
                    }));
                }
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Depth-first, with each parent listed before its children.
        /// </summary>
        static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        void PumpUntil(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            // Pumping lets the worker's ProgressChanged and RunWorkerCompleted events reach the
            // form. The wait gives up after 30 seconds, and the assertion then fails.
            while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done());
        }

        [Fact]
        public void ListsPortsWithAutoFirst()
        {
            var ports = Find<ComboBox>("comboBox_ports");
            Assert.Equal("Auto COM PORT", ports.Text);
            Assert.Equal(0, ports.SelectedIndex);
            Assert.Contains(DevicePort, ports.Items.Cast<string>());
        }

        [Fact]
        public void ConnectFindsDeviceAndDisconnectClosesIt()
        {
            Find<Button>("button_connect").PerformClick();
            Assert.Equal("Connected: " + DevicePort, Find<Label>("label_status").Text);
            Assert.Contains("Device found on: " + DevicePort, Find<TextBox>("textBox_log").Text);
            Assert.True(USB_Comms.sp.IsOpen);

            Find<Button>("button_disconnect").PerformClick();
            Assert.Equal("Disconnected.", Find<Label>("label_status").Text);
            Assert.False(USB_Comms.sp.IsOpen);
        }

        // Writes the firmware file and its release notes into a new folder and points the file dialog at it.
        string WriteFirmware(params string[] hex)
        {
            // A random folder keeps each test's files apart.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            dialogAnswer = Path.Combine(folder, "firmware.hex");
            File.WriteAllLines(dialogAnswer, hex);
            // Written beside the hex file with the same base name; the update shows this text in
            // textBox_notes.
            File.WriteAllText(Path.Combine(folder, "firmware.txt"), "Release 1: faster start.");
            Find<ComboBox>("comboBox_ports").SelectedItem = DevicePort;
            return folder;
        }

        [Fact]
        public void UpdateFirmwareErasesAndProgramsEveryLine()
        {
            // Two data records, then the Intel HEX end-of-file record.
            string[] hex = { ":0400000001020304F2", ":04000400A0B0C0D018", ":00000001FF" };
            string folder = WriteFirmware(hex);

            Find<Button>("button_update").PerformClick();
            // Pressed again while the update runs: nothing starts and the port is left alone.
            Find<Button>("button_update").PerformClick();
            // The notes are shown before the worker starts, so no waiting is needed.
            Assert.Equal("Release 1: faster start.", Find<TextBox>("textBox_notes").Text);
            PumpUntil(() => Find<TextBox>("textBox_log").Text.Contains("Programmed"));

            Assert.Equal(100, Find<ProgressBar>("progressBar1").Value);
            Assert.Equal(hex.Length, USB_Comms.LinesOk);
            Assert.Contains("Device erased.", USB_Comms.programming_log);
            Assert.Contains("Programmed 3lines succesfully.", USB_Comms.programming_log);
            // Exactly one ID request proves the second click started nothing.
            Assert.Single(USB_Comms.programming_log.Split('\n'), line => line.StartsWith("Requesting ID"));
            lock (messages) Assert.Contains(" Device Programmed successfully! ", messages);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void UpdateFirmwareCancelledProgramsNothing()
        {
            dialogAnswer = null;
            Find<ComboBox>("comboBox_ports").SelectedItem = DevicePort;

            Find<Button>("button_update").PerformClick();
            Assert.Equal("Update cancelled.", Find<Label>("label_status").Text);
            // Cancelling stops the update before any erase is sent.
            Assert.DoesNotContain("Sending device erase command", USB_Comms.programming_log);

            TextBox notes = new TextBox();
            ToolStripProgressBar bar = new ToolStripProgressBar();
            // dialogAnswer is still null, so the progress-bar variant is cancelled as well.
            Assert.False(USB_Comms.Update_Firmware_progressbar_status(ref notes, ref bar, DevicePort));
        }

        [Fact]
        public void UpdateFirmwareFailsWhenLinesGetNoReply()
        {
            // The device takes no line after the end-of-file record, so the last line gets no reply.
            string folder = WriteFirmware(":00000001FF", ":0400000001020304F2");
            foreach (bool slowMode in new[] { true, false })
            {
                USB_Comms.boot_slow_mode = slowMode;
                // Cleared on each pass so the wait matches only this pass's failure.
                USB_Comms.programming_log = "";
                Find<Button>("button_update").PerformClick();
                // Waiting for the final log also means the worker has finished, so the next click
                // is not ignored as busy.
                PumpUntil(() => Find<TextBox>("textBox_log").Text.Contains("Programming failure on line:2 of 2."));
            }
            // One failure message per pass, two passes in all.
            lock (messages) Assert.Equal(new[] { " Device NOT programmed! ", " Device NOT programmed! " }, messages);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void FramedCommandIsEscapedAndLoopedBack()
        {
            USB_Comms.Open_Chosen_Com_Port(DevicePort);
            byte[] command = { 0x01, 0x10, 0x11, 0x7F };
            USB_Comms.Encode_and_Send_Serial_Command(command, command.Length);
            byte[] reply = new byte[command.Length];
            // The device echoes the framed bytes back.
            PumpUntil(() => USB_Comms.sp.BytesToRead >= command.Length);

            // 1 means a whole reply was read and decoded back to the original bytes; 0 means
            // nothing was left to read.
            Assert.Equal(1, USB_Comms.Read_Received_Data(ref reply, command.Length));
            Assert.Equal(command, reply);
            Assert.Equal(0, USB_Comms.Read_Received_Data(ref reply, 1));
        }

        [Fact]
        public void FindingDeviceFailsOnWrongIdOrMissingPort()
        {
            // The next test's new MainForm restores the expected ID.
            USB_Comms.expected_string = "Valralio BL 2";
            Assert.Equal(0, USB_Comms.Open_Serial_Port(DevicePort));
            Assert.Contains("Wrong ID received from port:" + DevicePort, USB_Comms.programming_log);
            // The port is closed again after a wrong ID.
            Assert.False(USB_Comms.sp.IsOpen);

            Assert.Equal(0, USB_Comms.Open_Serial_Port("/dev/ttyACM9"));
            Assert.Contains("Error when accessing port:/dev/ttyACM9", USB_Comms.programming_log);
        }
    }
}
