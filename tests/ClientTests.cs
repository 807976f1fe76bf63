using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

namespace JalviRio.ZalveRex.Rotator.AzimuthReader.Client.Tests {
    public class ClientTests {
        // Every wait is bounded, so that a broken job fails instead of hanging
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Attaches handlers to the client as Rotator does, recording each event in order
        /// </summary>
        private static BlockingCollection<string> Events(Client client) {
            var events = new BlockingCollection<string>();
            client.OnConnected += (sender, e) => events.Add("connected");
            // The azimuth comes as the boxed sender rather than in the event args, so it is
            // unboxed to short and queued as text, e.g. "300".
            client.OnAzimuthChanged += (sender, e) => events.Add(((short)sender).ToString());
            client.OnDisconnected += (sender, e) => events.Add("disconnected");
            return events;
        }

        private static string Next(BlockingCollection<string> events) {
            // Waits at most Wait, so a missing event fails the assert instead of blocking forever.
            Assert.True(events.TryTake(out var next, Wait), "no event in time");
            return next;
        }

        /// <summary>
        /// Joins two pseudo-terminals through socat and runs the test with the app's and the sensor's port
        /// </summary>
        private static void WithPortPair(Action<string, string> test) {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var socat = Process.Start("socat", $"pty,raw,echo=0,link={dir}/app pty,raw,echo=0,link={dir}/sensor");
            try {
                // socat creates the links some time after it starts, so the test waits for both
                // before opening either port.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(dir + "/app") && File.Exists(dir + "/sensor"), Wait));
                test(dir + "/app", dir + "/sensor");
            } finally {
                // socat is stopped and awaited before its directory is deleted.
                socat.Kill();
                socat.WaitForExit();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ReadsAzimuthFromSensorUntilDisconnected() {
            WithPortPair((app, sensorPort) => {
                using var sensor = new AzimuthSensor.Sensor(sensorPort, 300);
                var client = new Client(app);
                var events = Events(client);
                client.Connect();

                Assert.Equal("connected", Next(events));
                // 300 is 0x012C, so a reading in the wrong byte order shows here
                Assert.Equal("300", Next(events));
                sensor.Azimuth = 44;
                string next;
                // The sensor answers every query with the current value, so readings of 300 may
                // still be queued before the change shows.
                while ((next = Next(events)) == "300") { }
                Assert.Equal("44", next);
                client.Disconnect();
                while ((next = Next(events)) == "44") { }
                Assert.Equal("disconnected", next);
            });
        }

        [Fact]
        public void ReadsAzimuthArrivingInTwoPieces() {
            WithPortPair((app, sensorPort) => {
                using var sensor = new SerialPort(sensorPort, 4800, Parity.None, 8, StopBits.One) { ReadTimeout = (int)Wait.TotalMilliseconds };
                sensor.Open();
                var client = new Client(app);
                var events = Events(client);
                client.Connect();

                Assert.Equal("connected", Next(events));
                // The raw port answers nothing by itself, so the client's query byte 63 is read
                // first and the reply follows it.
                Assert.Equal(63, sensor.ReadByte());
                // The reply 63, 0x01, 0x2C, 0 (300) is cut after its first azimuth byte
                sensor.Write(new byte[] { 63, 0x01 }, 0, 2);
                // The pause lets the first two bytes arrive on their own, so the client must hold
                // a partial reply until the rest comes.
                Thread.Sleep(300);
                sensor.Write(new byte[] { 0x2C, 0 }, 0, 2);
                Assert.Equal("300", Next(events));
                client.Disconnect();
                Assert.Equal("disconnected", Next(events));
            });
        }

        [Fact]
        public void ConnectToMissingPortRaisesOnlyDisconnected() {
            // With no such port, connecting fails, which must yield exactly one disconnected event
            // and no connected one.
            var client = new Client("/dev/no-such-port");
            var events = Events(client);
            client.Connect();

            Assert.Equal("disconnected", Next(events));
            Assert.Empty(events);
        }
    }
}
