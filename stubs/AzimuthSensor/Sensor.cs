// Stand-in for the antenna rotator's azimuth sensor, a device that no machine here has.
using System;
using System.IO.Ports;

namespace AzimuthSensor {
    /// <summary>
    /// Answers each query byte 63 with 63, the azimuth's high byte, its low byte and 0
    /// </summary>
    public class Sensor : IDisposable {
        private SerialPort Port { get; set; }

        // Heading that the next answer carries
        public short Azimuth { get; set; }

        /// <summary>
        /// Opens the port as Client does and starts answering
        /// </summary>
        /// <param name="portName">Serial port name of the sensor's end</param>
        /// <param name="azimuth">Starting azimuth</param>
        public Sensor(string portName, short azimuth) {
            Azimuth = azimuth;
            Port = new SerialPort(portName, 4800, Parity.None, 8, StopBits.One);
            Port.DataReceived += Port_DataReceived;
            Port.Open();
        }

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e) {
            try {
                while (Port.BytesToRead > 0) {
                    if (Port.ReadByte() == 63) {
                        short az = Azimuth;
                        Port.Write(new byte[] { 63, (byte)(az >> 8), (byte)az, 0 }, 0, 4);
                    }
                }
            }
            // The port was closed while answering
            catch (InvalidOperationException) { }
        }

        public void Dispose() {
            Port.Close();
        }
    }
}
