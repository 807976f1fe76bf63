using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace JalviRio.ZalveRex.Rotator.AzimuthReader.Client {
    public class Client {
        // Communication thread
        private BackgroundWorker Worker { get; set; }
        // Connection port
        private SerialPort Port { get; set; }
        // Serial port name for communication
        private string PortName { get; set; }

        // On connection event
        public event EventHandler OnConnected;
        // On azimuth changed event
        public event EventHandler OnAzimuthChanged;
        // On disconnected event
        public event EventHandler OnDisconnected;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="portName">Serial port name for communication</param>
        public Client(string portName) {
            PortName = portName;
        }

        /// <summary>
        /// Connects to rotator device
        /// </summary>
        public void Connect() {
            // A second call while connected does nothing.
            if (Worker == null) {
                Worker = new BackgroundWorker() { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
                Worker.DoWork += Worker_DoWork;
                Worker.ProgressChanged += Worker_ProgressChanged;
                Worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
                Worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Worker doing job
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event arguments</param>
        private void Worker_DoWork(object sender, DoWorkEventArgs e) {
            try {
                Port = new SerialPort(PortName, 4800, Parity.None, 8, StopBits.One);
                Port.Open();

                // Progress code 0 means connected and 1 means an azimuth reading;
                // Worker_ProgressChanged switches on these values.
                Worker.ReportProgress(0);

                while (!Worker.CancellationPending && Port.IsOpen) {
                    try {
                        // Sends the query byte on every loop pass; replies are matched by their
                        // leading byte, which is the same value (63).
                        Port.Write(new byte[] { 63 }, 0, 1);
                        while (Port.BytesToRead > 0) {
                            int d = Port.ReadByte();
                            switch (d) {
                                // Azimuth
                                case 63:
                                    byte[] bts = new byte[3];
                                    // Read may return fewer than 3 bytes if they have not all
                                    // arrived yet, so it is repeated until all 3 are in.
                                    for (int n = 0; n < 3; n += Port.Read(bts, n, 3 - n)) { }
                                    // Reverses the 3 bytes and reads the two at index 1, so on a
                                    // little-endian machine this is the first two received bytes
                                    // as a big-endian value. Example: 0x01 0x68 x gives 0x0168 =
                                    // 360.
                                    short az = BitConverter.ToInt16(bts.Reverse().ToArray(), 1);
                                    Worker.ReportProgress(1, az);
                                    break;
                            }
                        }
                    }
                    catch { }
                    Thread.Sleep(50);
                }
                Port.Close();
            }
            catch {
                if (Port != null && Port.IsOpen)
                    Port.Close();
                Port = null;
            }
        }

        /// <summary>
        /// Progress change notifier
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event arguments</param>
        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            try {
                switch (e.ProgressPercentage) {
                    // On connect so notify now
                    case 0:
                        OnConnected?.Invoke(null, new EventArgs());
                        break;
                    // On azimuth change so notify now
                    case 1:
                        // The azimuth is passed as the event sender, so handlers must cast sender
                        // to short.
                        OnAzimuthChanged?.Invoke(e.UserState, new EventArgs());
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Worker job completed notifier
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event arguments</param>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            // Clearing Worker before raising OnDisconnected lets a handler call Connect again.
            Worker = null;
            OnDisconnected?.Invoke(null, new EventArgs());
        }

        /// <summary>
        /// Disconnects from the connected rotator device
        /// </summary>
        public void Disconnect() {
            // Only requests cancellation; the port is closed by the worker within about one 50 ms
            // polling pass.
            if (Worker != null)
                Worker.CancelAsync();
        }
    }
}
