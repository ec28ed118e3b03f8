/*
 * Checks the driver's failure paths without a controller: a Connect to a path that does not exist,
 * and each call on an id that was never connected. Failing calls return 1 and set their out values
 * to -1, or to 0xFF for the motor status. The tests collect the TraceEvent messages to check what
 * the driver reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace LormeFen.Tests
{
    /// <summary>
    /// The driver's failure paths, which need no controller.
    /// </summary>
    public class DriverTests
    {
        [Fact]
        public void ConnectOnAMissingPortFailsAndTracesTheError()
        {
            var driver = new LormeFen();
            var traces = new List<string>();
            driver.TraceEvent += (message, traceLevel) => traces.Add(message);

            // A fresh GUID in the name makes sure nothing exists at the path, so opening it must
            // fail.
            int result = driver.Connect("/tmp/no-such-port-" + Guid.NewGuid().ToString("N"), out int deviceId);

            Assert.Equal(1, result);
            Assert.Equal(-1, deviceId);
            Assert.StartsWith("Attempting to connect to a device at COM port: /tmp/no-such-port-", traces.First());
            Assert.Contains(traces, trace => trace.StartsWith("ERROR: Failed to connect to a new device on com port /tmp/no-such-port-"));
        }

        [Fact]
        public void EveryCallOnANeverConnectedIdFails()
        {
            var driver = new LormeFen();
            var traces = new List<string>();
            driver.TraceEvent += (message, traceLevel) => traces.Add(message);

            Assert.Equal(1, driver.Disconnect(5));
            Assert.Equal(1, driver.SetFanSpeed(5, 50, 3400));
            Assert.Equal(1, driver.StopFan(5));
            Assert.Equal(1, driver.GetFanSpeed(5, out int fanSpeed));
            Assert.Equal(-1, fanSpeed);
            Assert.Equal(1, driver.GetMotorStatus(5, out int motorStatus, out string motorStatusMessage));
            Assert.Equal(0xFF, motorStatus);
            Assert.Equal(1, driver.SetContinuousMode(5, 1));
            // Only the last trace is checked, and it comes from SetContinuousMode, the final call
            // above.
            Assert.StartsWith("ERROR: Exception occurred while attempting to set the continuous mode on the device 5 ", traces.Last());
        }
    }
}
