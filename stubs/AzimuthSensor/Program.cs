// Stand-in for the antenna rotator's azimuth sensor: arguments are the port name and the starting
// azimuth; each line typed on standard input sets a new azimuth.
using System;

namespace AzimuthSensor {
    public static class Program {
        public static void Main(string[] args) {
            using (var sensor = new Sensor(args[0], short.Parse(args[1]))) {
                string line;
                while ((line = Console.ReadLine()) != null) {
                    sensor.Azimuth = short.Parse(line);
                }
            }
        }
    }
}
