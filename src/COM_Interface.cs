using System.Runtime.InteropServices;

namespace LormeFen
{
    /// <summary>
    /// Interface that defines the methods that are passed to the Logos. A.K.A the commands we give to the HxFanController
    /// </summary>
    [ComVisible(true)]
    public interface ILormeFen
    {
        /// <summary>
        /// Exposed to COM but empty in LormeFen; calling it has no effect.
        /// </summary>
        void Abort();

        /// <summary>
        /// Method that attempts to open a serial port to the HxFan Controller and creates a new device with a unique id to send command to and from
        /// </summary>
        /// <param name="comPort">The port of the serial device controller</param>
        /// <param name="deviceId">The unique id for the device located on the specified port</param>
        /// <returns>0 is successful, 1 is a failure</returns>
        int Connect(string comPort, out int deviceId);

        /// <summary>
        /// Disosses the device if it is connected and if there was a process it stops it
        /// </summary>
        /// <param name="deviceId">The device id of the device to disconnect from</param>
        /// <returns>0 is successful, 1 is a failure</returns>
        int Disconnect(int deviceId);

        /// <summary>
        /// Sends a command to the device to spin its fan at a specific rate of rotation per minute
        /// </summary>
        /// <param name="deviceId">The device to send the command to</param>
        /// <param name="targetPercent">The acceleration / deceleration rate</param>
        /// <param name="maxRPM">The max Rotations per minute to be reached</param>
        /// <returns>0 is successful, 1 is a failure</returns>
        int SetFanSpeed(int deviceId, int targetPercent, int maxRPM);

        /// <summary>
        /// Sends a command to the device to stop the its fan
        /// </summary>
        /// <param name="deviceId">The device to send the command to</param>
        /// <returns>0 is successful, 1 is a failure</returns>
        int StopFan(int deviceId);

        /// <summary>
        /// Gets the currenr speed of the fan based in RPM
        /// </summary>
        /// <param name="deviceId">The device to get the current Fan Speed from</param>
        /// <param name="fanSpeed">The current rate of the fan in rotations per minute</param>
        /// <returns>0 is successful, 1 is a failure</returns>
        int GetFanSpeed(int deviceId, out int fanSpeed);

        /// <summary>
        /// Gets the status code from the device of its Motor Status
        /// </summary>
        /// <param name="deviceId">The id of the device to get the status code from</param>
        /// <param name="motorStatus">The current motor status code</param>
        /// <param name="motorStatusMessage">The current motor status code's message meaning of what the status is</param>
        /// <returns>0 is successful, 1 is a failure</returns>
        int GetMotorStatus(int deviceId, out int motorStatus, out string motorStatusMessage);

        /// <summary>
        /// 0 makes Disconnect stop a spinning fan; any other value leaves it running.
        /// </summary>
        int SetContinuousMode(int deviceId, int continuousMode);
    }

    /// <summary>
    /// COM-visible delegate type for the TraceEvent event; its signature matches
    /// IClassEvents.TraceEvent.
    /// </summary>
    [ComVisible(true)]
    public delegate void TraceEvent(string message, int traceLevel);
}
