/*
 * Drives a radio over a serial port using short commands, fixed waits and byte-level ACK/NAK
 * handshakes. It reports every step through the KRT2Status and PortInfo resources found on the
 * owner element. Connect must succeed first: it opens the port, probes up to three times and reads
 * the identification block; the other operations return at once while Connected is false. Reading
 * and writing move 100 fixed station slots frame by frame and stop at a slot boundary when
 * BreakTask is set from another thread. The calls block for seconds, and RadioControl runs them as
 * tasks.
 */
using System;
using System.Text;
using System.Threading;
using KRT2Manager.Data;

namespace KRT2Manager.KRT2Port {
    public class KRT2Device {
        private static readonly int commandDelay = 400;
        private static readonly int longCommandDelay = 1000;

        private static void CommandDelay() {
            // Gives the device time to answer a command before its reply is read.
            Thread.Sleep(commandDelay);
            }

        private static void LongCommandDelay() {
            Thread.Sleep(longCommandDelay);
        }

        public bool Connected {
            get { return connected; }
            }

        /// <summary>
        /// Polled once per slot by the read and write loops; Connect and ReadStationEntries clear
        /// it when they start.
        /// </summary>
        public bool BreakTask { get; set; }

        private bool connected;

        private System.IO.Ports.SerialPort Port {
            get;
            set;
        }

        private System.Windows.FrameworkElement owner;
        private KRT2Status krt2Status;
        private PortInfo portInfo;

        private int Version {
            get;
            set;
        }

        /// <summary>
        /// owner must provide the "krt2Status" and "portInfo" resources; without them the status
        /// lines below throw on a null reference.
        /// </summary>
        public KRT2Device(System.Windows.FrameworkElement owner) {
            this.owner = owner;
            krt2Status = owner.FindResource("krt2Status") as KRT2Status;
            portInfo = owner.FindResource("portInfo") as PortInfo;
            connected = false;
            krt2Status.Status = "not connected";
            krt2Status.StatusColor = "black";
        }

        public void Disconnect() {
            // Works before any Connect, because a null Port is skipped.
            if(Port != null && Port.IsOpen)
                Port.Close();

            krt2Status.Status = "not connected";
            krt2Status.StatusColor = "black";
            connected = false;       
        }

        public void Connect() {
            if(connected)
                Disconnect();
            if(portInfo.SelectedPort < 0)
                return;
            BreakTask = false;
            krt2Status.Progress = 10;
            krt2Status.Status = "Checking...";
            krt2Status.StatusColor = "orange";
            // A new port object is created for each attempt; any earlier one was closed by
            // Disconnect above.
            Port = new System.IO.Ports.SerialPort(portInfo.AvailablePorts[portInfo.SelectedPort]);
            Port.BaudRate = 9600;
            Port.DataBits = 8;
            Port.Encoding = new ASCIIEncoding();
            Port.Handshake = System.IO.Ports.Handshake.None;
            Port.Parity = System.IO.Ports.Parity.None;
            Port.StopBits = System.IO.Ports.StopBits.One;
            Port.ReadBufferSize = 2000;
            Port.WriteBufferSize = 10;
            // A ReadByte with no data throws TimeoutException after 5 seconds; the probe loop
            // catches it and retries.
            Port.ReadTimeout = 5000; // 5 sec
            try {
                Port.Open();
            }
            catch(Exception e) {
                krt2Status.StatusColor = "red";
                krt2Status.Status = "COM Port: " + e.Message;
                return;
            }
            bool found = false;
            // Each attempt sends 'S', waits, and expects the byte 1. A timeout or wrong byte is
            // followed by NAK (0x15) and another try, so a silent device costs about three times
            // (0.4 + 5 + 0.4) seconds.
            for(int i = 0; i < 3; i++) {
                try {
                    Port.DiscardInBuffer();
                    krt2Status.Progress += 10;
                    Port.Write("S");
                    CommandDelay();
                    int ch = Port.ReadByte();
                    if(ch == 1) {
                        krt2Status.Status = "KRT2 found";
                        found = true;
                        break;
                    }
                } catch(Exception) {
                }
                Port.Write(new byte[] { 0x15 },0,1);
                CommandDelay();
            }
            if(!found) {
                Port.Close();
                krt2Status.StatusColor = "red";
                krt2Status.Status = "No KRT2 found";
                return;
                }

            krt2Status.Progress = 50;

            try {
                Port.DiscardInBuffer();
                // STX then 'P' asks for identification. The first 25 of the 28 bytes hold
                // fixed-width fields: type at 0, year at 5, hardware at 10 and serial number at
                // 15. Read returns what has arrived, and unfilled bytes stay zero.
                Port.Write("\u0002P");
                CommandDelay();
                var buffer = new byte[28];
                Port.Read(buffer, 0, 28);
                var encoder = new UTF8Encoding();
                krt2Status.DeviceType = encoder.GetString(buffer, 0, 5);
                krt2Status.Year = encoder.GetString(buffer, 5, 5);
                krt2Status.Hardware = encoder.GetString(buffer, 10, 5);
                krt2Status.SerialNr = encoder.GetString(buffer, 15, 10);
                krt2Status.Status = "Connected!";
                krt2Status.Progress = 100;
                krt2Status.StatusColor = "green";
                connected = true;
            } catch(Exception) {
                // Any failure here closes the port and leaves connected false, so Connected only
                // turns true after the identification reply.
                Port.Close();
                krt2Status.Status = "No KRT2 found";
                krt2Status.StatusColor = "red";
            }
        }

        /// <summary>
        /// Talks Version with device and fills the appropriate properties of the 
        /// asossiacted KRT2Status object.
        /// </summary>
        public void GetVersion() {
            if(!Connected)
                return;

            try
            {
                Port.DiscardInBuffer();
                Port.Write("\u0002P");
                CommandDelay();
                var buffer = new byte[28];
                Port.Read(buffer, 0, 28);
                var encoder = new UTF8Encoding();
                krt2Status.DeviceType = encoder.GetString(buffer, 0, 5);
                krt2Status.Year = encoder.GetString(buffer, 5, 5);
                krt2Status.Hardware = encoder.GetString(buffer, 10, 5);
                krt2Status.SerialNr = encoder.GetString(buffer, 15, 10);
            }
            catch(Exception)
            {
                // Only the status is changed on failure; Connected stays true and the port stays
                // open.
                krt2Status.StatusColor = "red";
                krt2Status.Status = "Error getting version info";
                return;
            }
        }

        public StationEntries ReadStationEntries() {
            if(!Connected) return null;

            try {

                BreakTask = false;
                krt2Status.Progress = 0;
                krt2Status.Status = "Reading station entries...";
                krt2Status.StatusColor = "black";
                Port.DiscardInBuffer();
                // Each of the 100 slots arrives as 11 bytes: whole MHz, a fraction in 1/200 MHz
                // steps, an 8-byte name and an ACK byte. This code answers each slot with ACK to
                // continue or NAK to abort.
                Port.Write("\u0002T");
                var result = new StationEntries();
                var encoder = new UTF8Encoding();
                for (int i=0; i<100; i++) {
                    krt2Status.Progress = i;
                    var buffer = new byte[12];
                    for(int j = 0; j < 11; j++) {
                        buffer[j] = (byte)Port.ReadByte();
                    }
                    if(buffer[10] != 6) { // ACK
                        Port.Write("\u0015");
                        krt2Status.Status = "Error reading station entries!";
                        krt2Status.StatusColor = "red";
                        return null;
                        }
                    string stationId = encoder.GetString(buffer, 2, 8).Trim();
                    // For example, bytes 122 and 10 give 122 + 10 / 200 = 122.05 MHz.
                    double freq = buffer[0] + buffer[1] / 200.0;
                    // Slots at 136.975 MHz or with a blank name are empty and skipped, so the
                    // result can hold fewer than 100 entries.
                    if(freq != 136.975 && stationId.Length != 0) {
                        var stationEntry = new StationEntry(stationId, freq);
                        result.Add(stationEntry);
                        }

                    if(BreakTask) {
                        Port.Write("\u0015"); // NAK
                        krt2Status.Status = "Reading station entries cancelled";
                        krt2Status.StatusColor = "red";
                        return null;
                        }
                    Port.Write("\u0006"); // ACK
                }
                krt2Status.Progress = 100;
                krt2Status.Status = "Reading station entries finished";
                krt2Status.StatusColor = "green";
                return result;
            } catch(Exception) {
                krt2Status.StatusColor = "red";
                krt2Status.Status = "Error getting station info";
                return null;
            }
            
        }
        
        /// <summary>
        /// Uploads the list as 100 frames of 12 bytes: STX, MHz, fraction, 8-byte name, checksum.
        /// Slots beyond the list are filled as empty. Each frame must be answered by ACK, and EOF
        /// (0x04) ends the upload.
        /// </summary>
        public void WriteStationEntries(object source) {
            if(!Connected)
                return;

            // Typed as object so the call can be started with Task.Factory.StartNew and a state
            // argument. A non-StationEntries source becomes null and fails at Count, which is
            // caught below.
            var newStations = source as StationEntries;

            try {
                krt2Status.Progress = 0;
                krt2Status.Status = "Writing station entries...";
                krt2Status.StatusColor = "black";
                Port.DiscardInBuffer();
                // STX then 'M' opens the upload; the device gets a command delay before the first
                // frame.
                Port.Write("\u0002M");
                CommandDelay();
                var encoder = new UTF8Encoding();
                for(int i = 0; i < 100; i++) {
                    krt2Status.Progress = i;
                    var buffer = new byte[12];
                    buffer[0] = 0x02; // STX
                    if(newStations.Count > i) {
                        var entry = newStations[i];
                        buffer[1] = (byte)entry.Frequency;
                        // The fraction is in 1/200 MHz steps, rounded to the nearest step. A last
                        // digit of 4 or 9 is raised by one, so 118.070 (fraction 14) is sent as 15
                        // (118.075) and 118.045 (fraction 9) as 10 (118.050).
                        buffer[2] = (byte)((entry.Frequency - buffer[1]) * 200 + 0.5);
                        if((buffer[2] % 10 == 4) || (buffer[2] % 10 == 9))
                            buffer[2]++;
                        // Pads to exactly 8 characters. Validation keeps names at 8 single-byte
                        // characters, so the name fills bytes 3 to 10.
                        encoder.GetBytes(entry.Station.PadRight(8, ' '), 0, 8, buffer, 3);
                    } else {
                        buffer[1] = 0x88; // empty slot: 136.975 MHz
                        buffer[2] = 0xC3;
                        encoder.GetBytes("        ", 0, 8, buffer, 3);
                    }
                    // The checksum starts at 0xFF and XORs bytes 1 to 10, so STX is not included.
                    byte checksum = 255;
                    for(int j = 1; j < 11; j++)
                        checksum ^= buffer[j];
                    buffer[11] = checksum;
                    for(int j = 0; j < 12; j++)
                        Port.Write(buffer, j, 1);

                    // Waits up to ReadTimeout for the device's answer to this frame. Anything
                    // other than ACK stops without sending EOF.
                    int reply = Port.ReadByte();
                    if(reply != 6) {  // ACK
                        krt2Status.StatusColor = "red";
                        krt2Status.Status = "Error writing station entries";
                        return;
                    }
                    // Checked only after the current frame is acknowledged. EOF is sent so the
                    // device ends the upload with the slots written so far.
                    if(BreakTask) {
                        krt2Status.Status = "Writing station entries cancelled";
                        krt2Status.StatusColor = "red";
                        Port.Write(new byte[] { 0x04 }, 0, 1); // EOF
                        return;
                        }

                }
                Port.Write(new byte[] { 0x04 }, 0, 1); // EOF
                krt2Status.Progress = 100;
                krt2Status.StatusColor = "green";
                krt2Status.Status = "Writing station entries finished";
            } catch(Exception) {
                krt2Status.StatusColor = "red";
                krt2Status.Status = "Error writing station entries";
            }
        }

    }
}
