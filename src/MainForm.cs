/*
 * Connects the form's controls to the static USB_Comms helper. Loading fills the port list,
 * Connect opens the chosen port and reports whether a device answered, and Update Firmware closes
 * any open port and lets USB_Comms prepare the update; only if that succeeds does the background
 * worker carry out the rest. Worker progress drives the progress bar. The shared programming_log
 * is copied into the log box after each of these steps.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Valralio
{
    public partial class MainForm : Form
    {
        public MainForm()
        {
            InitializeComponent();
            // Set before any port is opened, because Open_Serial_Port rejects a device whose ID
            // differs from this string.
            USB_Comms.expected_string = "Valralio BL 1";
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            USB_Comms.Find_Available_Com_Ports(comboBox_ports);
        }

        private void button_connect_Click(object sender, EventArgs e)
        {
            // A return of 1 means the device was found; every other value counts as failure.
            if (USB_Comms.Open_Serial_Port(comboBox_ports.Text) == 1)
            {
                label_status.Text = "Connected: " + USB_Comms.usb_com_port;
            }
            else
            {
                label_status.Text = "Device not found.";
            }
            textBox_log.Text = USB_Comms.programming_log;
        }

        private void button_disconnect_Click(object sender, EventArgs e)
        {
            USB_Comms.Close_Serial_Port();
            label_status.Text = "Disconnected.";
        }

        private void button_update_Click(object sender, EventArgs e)
        {
            // Returns before the port is closed, so a second press cannot disturb an update
            // already running; calling RunWorkerAsync on a busy worker would also throw.
            if (backgroundWorker1.IsBusy) { return; }
            USB_Comms.Close_Serial_Port();
            // A false return, such as when the file dialog is cancelled, leaves the worker
            // unstarted.
            if (USB_Comms.Update_Firmware_label_status(ref textBox_notes, ref label_status, comboBox_ports.Text))
            {
                progressBar1.Value = 0;
                backgroundWorker1.RunWorkerAsync();
            }
            textBox_log.Text = USB_Comms.programming_log;
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs off the UI thread, so the worker is passed along for progress reports instead
            // of touching controls here.
            USB_Comms.Complete_Firmware_Update(backgroundWorker1);
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar1.Value = e.ProgressPercentage;
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Raised on the UI thread once DoWork returns, so the final log can be shown directly.
            textBox_log.Text = USB_Comms.programming_log;
        }
    }
}
