/*
 * Finds the serial port where a device answers a test byte with an expected ID string, then runs a
 * bootloader update that erases the device and streams a hex firmware file to it line by line. All
 * state is static and shared, so the single SerialPort sp, usb_com_port, filePath and FileLines
 * carry results from one step to the next. An update needs its calls in order: an
 * Update_Firmware_* method locates the boot port, picks the file and counts its lines, then
 * Complete_Firmware_Update erases and programs, reporting progress to a BackgroundWorker. Progress
 * and failures are appended to programming_log as text, and some errors also appear in message
 * boxes.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;

namespace Valralio
{
    internal static class USB_Comms
    {

        /// <summary>
        /// Shared port used by port discovery, erase and the framed command helpers; a port that
        /// answers the ID test is left open in it for further use.
        /// </summary>
        public static SerialPort sp = new SerialPort();
        /// <summary>
        /// Name of the port that answered; set to null at the start of each search and used by
        /// Device_Program to open its own port.
        /// </summary>
        public static string usb_com_port;
        private static string boot_port;
        private static string readdata;
        private static string datareceived;

        /// <summary>
        /// The rx and tx buffers are 6000 bytes, the same as the ReadBufferSize set on the ports;
        /// the discovery code uses only the first bytes of them.
        /// </summary>
        private static byte[] ser_command_buffer = new byte[16];
        private static byte[] ser_rx_buffer = new byte[6000];
        private static byte[] ser_tx_buffer = new byte[6000];
        private static int ser_rx_buffer_count = 0;
        private static bool ser_packet_start = false;
        private static bool ser_packet_end = false;
        private static byte bootloader_version = 0;

        /// <summary>
        /// Opens sp on the given port only if it is not already open, with a threshold of one byte;
        /// in both cases ReadExisting discards pending input. Any exception is shown in a message
        /// box titled with the port name.
        /// </summary>
        public static void Open_Chosen_Com_Port(string portname)
        {
            try
            {
                if (!sp.IsOpen)
                {
                    sp.PortName = portname;
                    sp.ReceivedBytesThreshold = 1;
                    sp.ReadBufferSize = 6000;
                    sp.DtrEnable = true;
                    sp.BaudRate = mybaudrate;
                    sp.Open();
                }
                sp.ReadExisting();
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, "Device unplugged: " + portname + "!", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns 1 and leaves sp open on the first port whose reply matches expected_string, or
        /// returns 0 with usb_com_port null when no port answers correctly.
        /// </summary>
        public static int Open_Serial_Port(string comport)
        {
            int port_found=0;
            usb_com_port = null;
            List<string> ports = new List<string>();

            //Find if there are any com ports available to use
            if (comport.Equals("Auto COM PORT"))
            {
                // The "Auto COM PORT" entry added by Find_Available_Com_Ports selects this branch,
                // which tries every port the system reports, in GetPortNames order.
                foreach (string port in SerialPort.GetPortNames())
                {
                    ports.Add(port);
                    programming_log += "Found new port:" + port + "\r\n";
                }
            }
            else
            //or use the specific port if was chosen in the combo box
            {
                ports.Add(comport);
            }

            // Ports are tried in list order; the null check and the break at the end stop the
            // search at the first match.
            foreach (string port in ports)
            {
                if (usb_com_port == null)
                {
                    try
                    {
                        // A failure while setting the port properties only shows a message; the
                        // open and the test below are still attempted on that port.
                        programming_log += "Opening port:" + port + "\r\n";
                        sp.PortName = port;
                        sp.ReceivedBytesThreshold = 50;
                        sp.ReadBufferSize = 6000;
                        sp.DtrEnable = true;
                        sp.BaudRate = mybaudrate;
                    }
                    catch (Exception exc)
                    {
                        MessageBox.Show(exc.Message, "Failed testing com port!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    try
                    {

                        if (!sp.IsOpen) { sp.Open(); }
                        // Drops stale input before the test byte is sent, so the string read
                        // afterwards holds only the device's reply.
                        sp.ReadExisting();
                        ser_rx_buffer[0] = 0x00;
                        ser_rx_buffer[1] = 0x00;

                        programming_log += "Requesting response from port:" + port + "\r\n";
                        // The test byte goes out framed; 0x50 is above 0x10 and so is not escaped,
                        // giving the frame 2, 0x50, 3.
                        ser_tx_buffer[0] = port_test_byte;
                        Encode_and_Send_Serial_Command(ser_tx_buffer, 1);
                        // The waits grow from 50 to 100 to 200 ms, at most 350 ms in total, and
                        // each one is skipped once the expected number of bytes has arrived. With
                        // an empty expected_string the comparison is against 0, so no wait happens
                        // at all.
                        if (sp.BytesToRead < expected_string.Length)
                        { wait_ms(50); }
                        if (sp.BytesToRead < expected_string.Length)
                        { wait_ms(100); }
                        if (sp.BytesToRead < expected_string.Length)
                        { wait_ms(200); }
                        if (sp.BytesToRead > 0)
                        {
                            ser_rx_buffer_count = 0;
                            string readstring = sp.ReadExisting();
                            // With no expected string, any non-empty reply counts as a match.
                            if (expected_string.Length == 0)
                            {
                                if (readstring.Length > 0)
                                {
                                    usb_com_port = port;
                                    port_found = 1;
                                    programming_log += usb_com_port + " " + readstring + "\r\n";
                                }
                            }
                            else
                                if (readstring.Equals(expected_string, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // The comparison ignores case and needs the whole reply to
                                    // equal expected_string, so extra or missing characters reject
                                    // the port.
                                    usb_com_port = port;
                                    port_found = 1;
                                    programming_log += usb_com_port + " " + readstring + "\r\n";
                                }
                                else
                                {
                                    programming_log += "Wrong ID received from port:" + port + "\r\n";
                                }
                        }
                        else
                        { programming_log += "No reply received from port:" + port + "\r\n"; }

                    }
                    catch (Exception)
                    {
                        programming_log += "Error when accessing port:" + port + "\r\n";
                    }

                    finally
                    {
                        //do not disconnect if port was found so the port can be used for comms  
                        if ((sp != null) && (sp.IsOpen) && (port_found == 0))
                        {
                            // The port is closed and disposed only when it did not match, so a
                            // found port stays open in sp.
                            programming_log += "Closing port:" + port + "\r\n";
                            sp.DtrEnable = true;
                            sp.DiscardInBuffer();
                            sp.Close();
                            sp.Dispose();
                        }
                    }
                    if (usb_com_port != null) { break; }
                }
            }
            if (port_found == 1)
            {
                programming_log += "Device found on: " + usb_com_port + "\r\n";
            }
            return port_found;
        }

        /// <summary>
        /// Closes and disposes sp if it is open; any exception is ignored.
        /// </summary>
        public static void Close_Serial_Port()
        {
            try
            {
                if ((sp != null) && (sp.IsOpen))
                {
                    sp.DtrEnable = true;
                    sp.Close();
                    sp.Dispose();
                }
            }
            catch (Exception)
            {
                ;
            }
        }

        /// <summary>
        /// Refills the combo box with "Auto COM PORT" followed by every port name the system
        /// reports; any exception leaves the box as it is.
        /// </summary>
        public static void Find_Available_Com_Ports(ComboBox mybox)
        {
            try
            {
                List<string> ports = new List<string>();
                //Find if there are any com ports available to use
                    foreach (string port in SerialPort.GetPortNames())
                    {
                        ports.Add(port);
                    }

                    mybox.Items.Clear();
                    mybox.Items.Add("Auto COM PORT");
                    foreach (string port in ports)
                    {
                        mybox.Items.Add(port);
                    }
                    if (mybox.Items.Count > 0)
                    {
                        // The auto entry is always added, so the count is at least one and the
                        // auto choice is selected by default.
                        mybox.SelectedIndex =0; 
                    }

            }
            catch (Exception)
            {
                ;
            }
        }

        /// <summary>
        /// Works like Open_Serial_Port but at boot_baudrate, and it also records
        /// bootloader_version; returns 1 with sp left open when the boot ID matches, otherwise 0.
        /// </summary>
        private static int Open_Serial_Boot_Port(string comport)
        {
            int port_found=0;
            usb_com_port = null;

            if (usb_com_port == null)
            {
                List<string> ports = new List<string>();

                //Find if there are any com ports available to use
                if (comport.Equals("Auto COM PORT"))
                {
                    foreach (string port in SerialPort.GetPortNames())
                    {
                        ports.Add(port);
                        programming_log += "Found new port:" + port + "\r\n";
                    }
                }
                //or use the specific port if was chosen in the combo box
                else
                {
                    ports.Add(comport);
                }

                foreach (string port in ports)
                {
                    if (usb_com_port == null)
                    {
                        try
                        {
                            programming_log += "Opening port:" + port + "\r\n";
                            sp.PortName = port;
                            sp.ReceivedBytesThreshold = 50;
                            sp.ReadBufferSize = 6000;
                            sp.DtrEnable = true;
                            // The bootloader is probed at boot_baudrate (115200 by default)
                            // instead of mybaudrate.
                            sp.BaudRate = boot_baudrate;
                        }
                        catch (Exception exc)
                        {
                            MessageBox.Show(exc.Message, "Failed testing com port!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        try
                        {

                            if (!sp.IsOpen) { sp.Open(); }
                            sp.ReadExisting();
                            ser_rx_buffer[0] = 0x00;
                            ser_rx_buffer[1] = 0x00;

                            programming_log += "Requesting ID from port:" + port + "\r\n";
                            // The boot test byte is written raw, with no start, end or escape
                            // bytes, unlike the framed probe in Open_Serial_Port.
                            ser_tx_buffer[0] = boot_port_test_byte;
                            sp.Write(ser_tx_buffer, 0, 1);
                            if (sp.BytesToRead < 1) { wait_ms(50); }
                            if (sp.BytesToRead < 1) { wait_ms(100); }
                            if (sp.BytesToRead < 1) { wait_ms(200); }
                            // After the early waits this extra 200 ms always runs, so the probe
                            // takes at least 200 ms per port and the rest of the ID can arrive
                            // before it is read.
                            wait_ms(200);
                            if (sp.BytesToRead > 0)
                            {
                                ser_rx_buffer_count = 0;
                                string readstring = sp.ReadExisting();
                                // Unlike Open_Serial_Port there is no case for an empty
                                // expected_string; the reply has to equal it, ignoring case.
                                if (readstring.Equals(expected_string, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    usb_com_port = port;
                                    // The 13th character of the matched ID, at index 12, is stored
                                    // as the version; a shorter ID leaves the version at 0.
                                    if (readstring.Length >= 13)
                                    {
                                        bootloader_version = (byte)readstring[12];
                                    }
                                    else
                                    {
                                        bootloader_version = 0;
                                    }
                                    port_found = 1;
                                    programming_log += usb_com_port + " " + readstring + "\r\n";
                                }
                                else
                                {
                                    programming_log += "Wrong ID received from port:" + port + "\r\n";
                                }
                            }
                            else
                            { programming_log += "No reply received from port:" + port + "\r\n"; }

                        }
                        catch
                        {
                            programming_log += "Error when accessing port:" + port + "\r\n";
                        }

                        finally
                        {
                            //do not disconnect if port was found so the port can be used for comms  
                            if ((sp != null) && (sp.IsOpen) && (port_found == 0))
                            {
                                // Only ports that failed the ID check are closed, so the matched
                                // boot port stays open for Device_Erase.
                                programming_log += "Closing port:" + port + "\r\n";
                                sp.DtrEnable = true;
                                sp.Close();
                                sp.Dispose();
                            }
                        }
                        if (usb_com_port != null) { break; }
                    }
                }
            }
            if (port_found == 1)
            {
                programming_log += "Device found on: " + usb_com_port + "\r\n";
            }
            return port_found;
        }

        /// <summary>
        /// File path and line count are set by the Update_Firmware_* methods and read by
        /// Device_Program; FileLines is both the number of lines sent and the progress total.
        /// </summary>
        private static string filePath = "";
        public static long FileLines = 0;
        public static long LinesOk = 0;
        public static bool encrypted_on = true;
        public static bool device_found = false;
        private static bool firmware_loaded = false;
        private static bool device_erased = false;
        private static bool device_programmed = false;
        public static string programming_log = "";

        public static byte response_byte = 0;
        public static string expected_string = "";
        /// <summary>
        /// The framed test byte is used by Open_Serial_Port, the raw boot test byte by
        /// Open_Serial_Boot_Port.
        /// </summary>
        public static byte port_test_byte = 0x50;
        public static byte boot_port_test_byte = 0x51;
        public static int mybaudrate = 2000000;
        public static int boot_baudrate = 115200;
        /// <summary>
        /// When true, Device_Erase sends 'U' instead of 'E'.
        /// </summary>
        public static bool boot_program_unencrypted=false;
        /// <summary>
        /// Picks the programming loop: slow mode waits for each line's reply, fast mode sends with
        /// a fixed delay and checks the replies in bulk.
        /// </summary>
        public static bool boot_slow_mode = true;
        public static int boot_fast_delay_ms = 1;

        public static string new_can_msg = "";
        public static int files_count = 0;
        public static uint[] file_start_addr = new uint[200];
        public static uint[] file_end_addr = new uint[200];
        public static uint[] file_epoch = new uint[200];
        public static int[] file_ecu_CAN_type = new int[200];
        public static int[] file_ecu_RS232_type = new int[200];
        public static uint[] file_length = new uint[200];
        public static string[] file_names = new string[200];

        /// <summary>
        /// Clears the update flags, finds the boot port and asks the user for a .hex file; on
        /// success sets the progress bar range to the file's line count and loads the matching
        /// release notes. Returns whether a device was found and a file chosen.
        /// </summary>
        public static bool Update_Firmware_progressbar_status(ref TextBox mytext, ref ToolStripProgressBar mybar, string comport)
        {
            device_found = false;
            firmware_loaded = false;
            device_erased = false;
            device_programmed = false;
            bootloader_version = 0;

            if (Open_Serial_Boot_Port(comport) == 1)
            {
                device_found = true;
                OpenFileDialog fd = new OpenFileDialog();
                fd.DefaultExt = "hex";
                fd.Filter = "Valralio Firmware(.hex)|*.hex";
                fd.FilterIndex = 0;
                fd.Title = "Select Valralio Firmware file:";
                fd.RestoreDirectory = true;
                //Find if there is a predefined firmware folder
                string bin_folder = Application.StartupPath;
                bin_folder += @"\FIRMWARE";
                fd.InitialDirectory = bin_folder;
                // On cancel FileName is empty, so File.Exists is false and nothing is loaded; the
                // method then returns false.
                if (fd.ShowDialog() != DialogResult.OK) { device_found = false; }
                filePath = fd.FileName;

                if (System.IO.File.Exists(filePath))
                {
                    FileLines = CountLinesInFile(fd.FileName);
                    // One progress step per file line, so Maximum equals FileLines.
                    mybar.Maximum = System.Convert.ToInt32(FileLines);
                    mybar.Step = 1;
                    mybar.Value = 0;
                    firmware_release_notes_filename = fd.FileName;
                    // The last three characters are swapped for "txt", so "C:\FIRMWARE\v2.hex"
                    // gives "C:\FIRMWARE\v2.txt".
                    firmware_release_notes_filename = firmware_release_notes_filename.Remove(firmware_release_notes_filename.Length - 3);
                    firmware_release_notes_filename += @"txt";
                    //Open firmware release notes
                    Open_Release_Notes(ref mytext);

                    programming_log += "Firmware file loaded:" + filePath + "\r\n";
                }
            }

            return device_found;
        }

        /// <summary>
        /// Same steps as the progress bar variant, but it reports status through the label text and
        /// clears filePath and FileLines when the dialog is cancelled.
        /// </summary>
        public static bool Update_Firmware_label_status(ref TextBox mytext, ref Label mylabel, string comport)
        {
            device_found = false;
            firmware_loaded = false;
            device_erased = false;
            device_programmed = false;
            bootloader_version = 0;

            if (Open_Serial_Boot_Port(comport) == 1)
            {
                device_found = true;
                OpenFileDialog fd = new OpenFileDialog();
                mylabel.Text = "Device Found.";
                fd.DefaultExt = "hex";
                fd.Filter = "Valralio Firmware(.hex)|*.hex";
                fd.FilterIndex = 0;
                fd.Title = "Select Valralio Firmware file:";
                fd.RestoreDirectory = true;
                //Find if there is a predefined firmware folder
                string bin_folder = Application.StartupPath;
                bin_folder += @"\FIRMWARE";
                fd.InitialDirectory = bin_folder;

                if (fd.ShowDialog() == DialogResult.OK)
                {
                    filePath = fd.FileName;
                }
                else
                {
                    filePath = "";
                    FileLines = 0;
                    mylabel.Text = "Update cancelled.";
                    device_found = false;
                }

                if (System.IO.File.Exists(filePath))
                {
                    FileLines = CountLinesInFile(fd.FileName);

                    mylabel.Text = "File loaded.";
                    firmware_release_notes_filename = fd.FileName;
                    firmware_release_notes_filename = firmware_release_notes_filename.Remove(firmware_release_notes_filename.Length - 3);
                    firmware_release_notes_filename += @"txt";
                    Open_Release_Notes(ref mytext);

                    programming_log += "Firmware file loaded:" + filePath + "\r\n";

                    mylabel.Text = "File Loaded.";

                }
            }
            return device_found;
        }

        /// <summary>
        /// Needs an earlier successful Update_Firmware_* call so that device_found, usb_com_port,
        /// filePath and FileLines are set. Meant to run on the worker thread that receives progress
        /// reports.
        /// </summary>
        public static void Complete_Firmware_Update(BackgroundWorker worker)
        {
            programming_log += "Sending device erase command...\r\n";
            Device_Erase();

            if (device_erased)
            {
                programming_log += "Device erased.\r\n";
                programming_log += "Starting device programming...\r\n";
            }

            // Called even when the erase failed; Device_Program then sends nothing and only clears
            // the flags.
            Device_Program(ref worker);
        }

        private static string firmware_release_notes_filename;


        /// <summary>
        /// Sends one erase character on the open boot port and sets device_erased only if the
        /// device replies 'E'.
        /// </summary>
        private static void Device_Erase()
        {
            string erase_char="E";
            if (boot_program_unencrypted) { erase_char = "U"; }

            if (device_found)
            {
                try
                {
                    if ((!sp.IsOpen)) { sp.Open(); }
                    datareceived = sp.ReadExisting();
                    // ReadChar below blocks for up to 10 s; a timeout throws, so the catch shows a
                    // message and device_erased stays false.
                    sp.ReadTimeout = 10000;
                    sp.Write(erase_char);
                    if (sp.ReadChar() == 'E')
                    { device_erased = true; }

                }
                catch (Exception exc)
                {
                    MessageBox.Show(exc.Message, "Valralio device not found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // sp is closed and disposed whatever the outcome, so Device_Program opens its
                    // own port by name instead of reusing sp.
                    if (sp != null)
                    {
                        if (sp.IsOpen)
                        {
                            sp.DtrEnable = true;
                            sp.Close();
                        }
                        sp.Dispose();
                    }
                }
            }
            else
            {
                MessageBox.Show(" Valralio device not found ", " check the USB connection ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens a new port on usb_com_port, sends 'P', then writes every file line followed by a
        /// carriage return, counting each sent line in LinesOk. Success needs all FileLines lines
        /// sent and fail_flag still 0.
        /// </summary>
        private static void Device_Program(ref BackgroundWorker myworker)
        {
            int fail_flag = 0;
            LinesOk = 0;
            if (device_erased)
            {
                SerialPort programming_port = new SerialPort(usb_com_port, boot_baudrate);
                programming_port.ReceivedBytesThreshold = 50;
                programming_port.ReadBufferSize = 6000;
                programming_port.DtrEnable = true;
                // Slow mode uses a 100 ms read timeout, fast mode 2000 ms.
                if (boot_slow_mode)
                {
                    programming_port.ReadTimeout = 100;
                }
                else
                {
                    programming_port.ReadTimeout = 2000;
                }
                try
                {

                    if ((!programming_port.IsOpen)) { programming_port.Open(); }
                    // Pending input is discarded before 'P' is sent, and the 2 ms pause after 'P'
                    // comes before the first line.
                    datareceived = programming_port.ReadExisting();
                    datareceived = "";
                    programming_port.Write("P");
                    LinesOk = 0;
                    wait_ms(2);
                    // Reads at most FileLines lines into memory first, so the file is not read
                    // while data is being streamed.
                    StreamReader reader = new StreamReader(filePath);
                    List<string> wrote_lines = new List<string>();
                    for (int i = 0; i < FileLines; i++)
                    {
                        String line = reader.ReadLine();
                        if (line != null)
                        {
                            wrote_lines.Add(line);
                        }
                    }
                    // Fast mode sends each line and then waits boot_fast_delay_ms, without reading
                    // replies line by line.
                    if (!boot_slow_mode)
                    {
                        int read_buffer_counter = 0;
                        string read_buffer = "";
                        foreach (String line in wrote_lines)
                        {
                            programming_port.Write(line + "\r");
                            wait_ms((uint)boot_fast_delay_ms);
                            LinesOk += 1;
                            read_buffer_counter++;
                            myworker.ReportProgress((int)(100 * LinesOk / FileLines));
                            // After exactly 100 lines fewer than 50 reply bytes means the device
                            // is not answering; fail_flag 5 aborts the loop.
                            if ((LinesOk == 100) && (programming_port.BytesToRead < 50))
                            { fail_flag = 5; break; }
                            // Replies are pulled into read_buffer every 5000 lines so unread data
                            // stays below the 6000 byte read buffer.
                            if (read_buffer_counter >= 5000)
                            {
                                read_buffer += programming_port.ReadExisting();
                                read_buffer_counter = 0;
                            }
                        }
                        // Two 100 ms waits, each followed by a read, collect replies that arrive
                        // after the last line.
                        wait_ms(100);
                        read_buffer += programming_port.ReadExisting();
                        wait_ms(100);
                        read_buffer += programming_port.ReadExisting();
                        // One reply character per line is expected, with six extra characters also
                        // allowed: for 1200 lines, 1200 or 1206 characters pass and anything else
                        // fails.
                        if ((read_buffer.Length != FileLines) && (read_buffer.Length != FileLines + 6))
                        { fail_flag = 1; }
                    }
                    else
                    {
                        int read_buffer_counter = 0;
                        string read_buffer = "";
                        // Slow mode clears input first, so BytesToRead counts only replies to the
                        // lines sent in this loop.
                        programming_port.ReadExisting();
                        foreach (String line in wrote_lines)
                        {
                            int mycount = 0;
                            programming_port.Write(line + "\r");
                            read_buffer_counter++;
                            // read_buffer_counter is the number of lines sent since the last
                            // drain, so the loop waits up to about 40 ms until one reply byte per
                            // sent line is waiting.
                            while ((programming_port.BytesToRead < read_buffer_counter) && (mycount < 40))
                            { wait_ms(1); mycount++; }
                            if (read_buffer_counter >= 5000)
                            {
                                read_buffer += programming_port.ReadExisting();
                                read_buffer_counter = 0;
                            }
                            // Each line whose reply did not arrive in time adds one to fail_flag;
                            // the fifth one stops the loop before LinesOk is incremented, so the
                            // result is a failure. Even a single timeout fails the update at the
                            // end.
                            if (mycount >= 40)
                            {
                                fail_flag++;

                            }
                            if (fail_flag > 4)
                            { break; }
                            datareceived = "";
                            LinesOk += 1;
                            myworker.ReportProgress((int)(100 * LinesOk / FileLines));
                        }
                    }
                    if (reader != null)
                    { reader.Close(); }

                }
                catch (Exception exc)
                {
                    MessageBox.Show(exc.Message, "Valralio device not found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    if (programming_port != null)
                    {
                        if (programming_port.IsOpen)
                        {
                            programming_port.DtrEnable = true;
                            programming_port.Close();
                        }
                        programming_port.Dispose();
                    }
                    // Example: 1200 lines with all replies give LinesOk 1200 and fail_flag 0, so
                    // success; after an abort LinesOk is below FileLines and the failing line
                    // number is logged.
                    if ((LinesOk == FileLines) && (fail_flag == 0))
                    {
                        programming_log += "Programmed " + LinesOk.ToString() + "lines succesfully.\r\n";
                        MessageBox.Show("Remove USB cable and restart device", " Device Programmed successfully! ", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        programming_log += "Programming failure on line:" + LinesOk.ToString() + " of " + FileLines.ToString() + ".\r\n";
                        MessageBox.Show("Repeat programming procedure!", " Device NOT programmed! ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    // Requests cancellation of the worker once the result has been reported.
                    myworker.CancelAsync();
                }
            }
            // Cleared even when nothing was sent, so a new update has to find the device and erase
            // it again.
            device_found = false;
            device_erased = false;
            device_programmed = false;
        }

        /// <summary>
        /// Shows the release notes file in the text box; if it cannot be read, for example because
        /// it does not exist, the earlier text is put back.
        /// </summary>
        private static void Open_Release_Notes(ref System.Windows.Forms.TextBox mytext)
        {
            string mystring = mytext.Text;
            try
            {
                StreamReader myreader = new StreamReader(firmware_release_notes_filename);
                mytext.Text = myreader.ReadToEnd();
                myreader.Close();
            }
            catch
            {
                mytext.Clear();
                mytext.Text = mystring;
            }
        }

        /// <summary>
        /// Counts lines by reading them to the end; Device_Program uses this count both as the
        /// number of lines to send and as the progress total.
        /// </summary>
        private static long CountLinesInFile(string f)
        {
            // Read file one line at a time.
            long count = 0;
            using (StreamReader r = new StreamReader(f))
            {
                while (r.ReadLine() != null) { count++; }
            }
            return count;
        }

        /// <summary>
        /// Frames a command as 2, then each byte with escaping, then 3, and writes it to sp. The 40
        /// byte frame buffer fits at most 19 command bytes that all need escaping (1 + 2 × 19 + 1 =
        /// 40).
        /// </summary>
        public static void Encode_and_Send_Serial_Command(byte[] command_buf, int bytes_count)
        {
            byte[] tx_buf = new byte[40];
            int n = 0;

            tx_buf[n] = 2;
            n++;

            for (int i = 0; i < bytes_count; i++)
            {
                // Bytes up to 0x10 become 0x10 followed by the byte plus 0x10, so no data byte can
                // match a frame marker: 0x03 is sent as 0x10, 0x13 and 0x10 as 0x10, 0x20.
                if (command_buf[i] <= 0x10)
                {
                    tx_buf[n] = 0x10; n++;
                    tx_buf[n] = (byte)(0x10 + command_buf[i]); n++;
                }
                else
                {
                    tx_buf[n] = command_buf[i];
                    n++;
                }
            }

            tx_buf[n] = 3;
            n++;

            // Each frame byte is written with its own Write call.
            for (int i = 0; i < n; i++)
            {
                sp.Write(tx_buf, i, 1);
            }
        }

        /// <summary>
        /// Returns 1 after reading exactly the requested number of bytes into serbuf, or 0 without
        /// consuming anything if the port is closed or fewer bytes are waiting. serbuf must hold at
        /// least that many bytes.
        /// </summary>
        public static int Read_Received_Data(ref byte[] serbuf, int bytes)
        {
            int bytecount = 0;
            if (sp.IsOpen && sp.BytesToRead >= bytes)
            {
                for (int i = 0; i < bytes; i++)
                {
                    serbuf[i] = (byte)sp.ReadByte();
                }
                bytecount = 1;
            }
            return bytecount;
        }

        /// <summary>
        /// Spins on a Stopwatch until ms milliseconds have passed, keeping the calling thread busy;
        /// a value of 0 returns at once.
        /// </summary>
        static void wait_ms(uint ms)
        {
            Stopwatch timer = new Stopwatch();
            timer.Reset(); timer.Start();
            while (timer.ElapsedMilliseconds < ms) { ;}
        }
    }
}
