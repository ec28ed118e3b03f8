using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace LormeFen.Tests
{
    /// <summary>
    /// Each job of the driver against the stand-in controller of stubs/HxFanController.
    /// </summary>
    public class ControllerTests
    {
        [Fact]
        public void ConnectGivesTheSameIdWhileConnectedAndAfterDisconnect()
        {
            using var standIn = new StandIn("00");
            var driver = new LormeFen();

            // The first id handed out is 1, and a second Connect to a port that is already
            // connected returns that same id.
            Assert.Equal(0, driver.Connect(standIn.Port, out int deviceId));
            Assert.Equal(1, deviceId);
            Assert.Equal(0, driver.Connect(standIn.Port, out int sameId));
            Assert.Equal(1, sameId);
            Assert.Equal(0, driver.Disconnect(deviceId));
            Assert.Equal(0, driver.Connect(standIn.Port, out int reconnectedId));
            Assert.Equal(1, reconnectedId);
            Assert.Equal(0, driver.Disconnect(deviceId));
        }

        [Fact]
        public void SetFanSpeedScalesTheTargetPercent()
        {
            using var standIn = new StandIn("00");
            var driver = new LormeFen();
            driver.Connect(standIn.Port, out int deviceId);

            Assert.Equal(0, driver.SetFanSpeed(deviceId, 100, 3400));
            Assert.Equal(0, driver.GetFanSpeed(deviceId, out int fullSpeed));
            Assert.Equal(3400, fullSpeed);

            // 50 % is register value 127; the controller reports 255 * 127 * 250 / 255² = 124,
            // which the driver reads as 124 / 250 * 3400 = 1686 rpm.
            Assert.Equal(0, driver.SetFanSpeed(deviceId, 50, 3400));
            Assert.Equal(0, driver.GetFanSpeed(deviceId, out int halfSpeed));
            Assert.Equal(1686, halfSpeed);
            driver.Disconnect(deviceId);
        }

        [Fact]
        public void StopFanStopsASpinningFan()
        {
            using var standIn = new StandIn("00");
            var driver = new LormeFen();
            driver.Connect(standIn.Port, out int deviceId);
            driver.SetFanSpeed(deviceId, 100, 3400);

            Assert.Equal(0, driver.StopFan(deviceId));
            Assert.Equal(0, driver.GetFanSpeed(deviceId, out int fanSpeed));
            Assert.Equal(0, fanSpeed);
            driver.Disconnect(deviceId);
        }

        [Theory]
        [InlineData("80", 0x80, "Locked motor.")]
        [InlineData("00", 0x00, "No errors currently being reported by the device.")]
        [InlineData("84", 0x84, "Faults are being reported by the device.")]
        [InlineData("02", 0x02, "Code is a non-error code.")]
        public void GetMotorStatusNamesTheCode(string status, int expectedStatus, string expectedMessage)
        {
            using var standIn = new StandIn(status);
            var driver = new LormeFen();
            driver.Connect(standIn.Port, out int deviceId);

            Assert.Equal(0, driver.GetMotorStatus(deviceId, out int motorStatus, out string motorStatusMessage));
            Assert.Equal(expectedStatus, motorStatus);
            Assert.Equal(expectedMessage, motorStatusMessage);
            driver.Disconnect(deviceId);
        }

        [Theory]
        [InlineData(0, 0)]
        [InlineData(1, 3400)]
        public void ContinuousModeDecidesWhetherDisconnectStopsTheFan(int continuousMode, int speedAfterReconnect)
        {
            using var standIn = new StandIn("00");
            var driver = new LormeFen();
            driver.Connect(standIn.Port, out int deviceId);
            driver.SetFanSpeed(deviceId, 100, 3400);

            Assert.Equal(0, driver.SetContinuousMode(deviceId, continuousMode));
            Assert.Equal(0, driver.Disconnect(deviceId));
            driver.Connect(standIn.Port, out deviceId);
            Assert.Equal(0, driver.GetFanSpeed(deviceId, out int fanSpeed));
            Assert.Equal(speedAfterReconnect, fanSpeed);
            driver.Disconnect(deviceId);
        }

        /// <summary>
        /// The stand-in controller as a child process, its port a new temporary path; Dispose ends it.
        /// </summary>
        sealed class StandIn : IDisposable
        {
            readonly Process process;

            public string Port { get; }

            public StandIn(string motorStatus)
            {
                this.Port = Path.Combine(Path.GetTempPath(), "ttyHxFan-" + Guid.NewGuid().ToString("N"));
                var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HxFanController.dll"));
                start.ArgumentList.Add(this.Port);
                start.ArgumentList.Add(motorStatus);

                // The stand-in prints its path once the port is there.
                var ready = new ManualResetEventSlim();
                this.process = Process.Start(start);
                this.process.OutputDataReceived += (sender, e) => ready.Set();
                this.process.BeginOutputReadLine();
                ready.Wait(TimeSpan.FromSeconds(30));
            }

            public void Dispose()
            {
                this.process.Kill();
                this.process.WaitForExit();
                File.Delete(this.Port);
            }
        }
    }
}
