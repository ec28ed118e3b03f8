using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using LormeFen.DeviceObjects;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace LormeFen
{
    /// <summary>
    /// COM clients see only the ILormeFen methods and receive TraceEvent through IClassEvents; every
    /// public method returns 0 or 1 and reports details through traces rather than exceptions.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IClassEvents))]
    [ComVisible(true)]
    public class LormeFen : ILormeFen
    {
        /// <summary>
        /// Method that allows external sources such as a host application to get events pushed by the driver.
        /// </summary>
        public event TraceEvent TraceEvent;

        /// <summary>
        /// Created in InitializeLogConfiguration and handed to every Device, so device and
        /// communicator loggers share the driver's log configuration.
        /// </summary>
        LogFactory logFactory;
        readonly ILogger logger;

        /// <summary>
        /// A dictionary object that keeps track of the fan objects created with a unique identifier for each object
        /// </summary>
        Dictionary<int, Device> deviceDictionary;

        /// <summary>
        /// Return codes use the COM convention of this driver: 0 means success and 1 means failure.
        /// </summary>
        private const int FAILURE = 1;
        private const int SUCCESS = 0;

        /// <summary>
        /// Ids start at 1 and only increase, so an id is never reused even after a device is
        /// disconnected; -1 is returned when no id was assigned.
        /// </summary>
        private int nextID = 1;

        #region Motor Status Codes
        /// <summary>
        /// The fan motor is locked.
        /// </summary>
        public const byte LockedMotor = 0x80;
        /// <summary>
        /// Hall Failure / Back EMF failure.
        /// </summary>
        public const byte HallFailure = 0x40;
        /// <summary>
        /// Motor overheat.
        /// </summary>
        public const byte MotorOverheat = 0x20;
        /// <summary>
        /// Fan is bad.
        /// </summary>
        public const byte BadFan = 0x10;
        /// <summary>
        /// Master Slave Communication error.
        /// </summary>
        public const byte MasterSlaveError = 0x08;
        /// <summary>
        /// Electronics overheat.
        /// </summary>
        public const byte ElectroicsOverheat = 0x04;
        #endregion

        /// <summary>
        /// Default consturctor for the COM class
        /// </summary>
        public LormeFen()
        {
            // The config file is looked up beside the assembly, not in the host's working
            // directory, because a COM host may run from anywhere.
            string pathToLoggerConfiguration = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "LormeFen_NLog.config");
            bool configLoadedSuccessfully = InitializeLogConfiguration(pathToLoggerConfiguration);
            // Must follow InitializeLogConfiguration, which is what assigns logFactory; calling it
            // earlier would throw a NullReferenceException.
            logger = logFactory.GetCurrentClassLogger();
            if (!configLoadedSuccessfully)
            {
                // The warning is written only after the fallback configuration exists, so it lands
                // in the default log file.
                logger.Warn("Could not locate logger configuration file '" + pathToLoggerConfiguration + "', defaults will be used.");
            }

            var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            logger.Info("Instantiated QuasavelHxFan Venus .NET COM assembly Version " + version.FileVersion);

            // The dictionary is empty until the first successful Connect; every deviceId lookup
            // before then throws KeyNotFoundException, caught by the calling method.
            deviceDictionary = new Dictionary<int, Device>();
        }

        /// <summary>
        /// Not USED!
        /// </summary>
        public void Abort()
        {

        }

        #region Logging
        /// <summary>
        /// The log configuration is loaded from file.
        /// </summary>
        private bool InitializeLogConfiguration(string pathToLoggerConfiguration)
        {
            // True only when the XML file exists; a file that exists but fails to parse throws out
            // of the constructor instead of falling back.
            bool loadedSuccessfully = false;
            if (File.Exists(pathToLoggerConfiguration))
            {
                XmlLoggingConfiguration config = new XmlLoggingConfiguration(pathToLoggerConfiguration);
                logFactory = new LogFactory(config);
                loadedSuccessfully = true;
            }
            else
            {
                #region Initialize Default Log Settings
                // Build the directory
                string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quasavel", "Drivers", "Venus", "Quasavel HxFanController", "Logs");

                // Fallback used when no config file is present: Info and above go to a daily file
                // under CommonApplicationData.
                LoggingConfiguration config = new LoggingConfiguration();

                // Targets where to log to: File
                FileTarget fileTarget = new FileTarget();
                fileTarget.Layout = @"${longdate} ${level} ${logger} ${message}";

                // Archive old log files
                fileTarget.ArchiveFileName = Path.Combine(logFolder, "archive.{#}.log");
                // Archives roll daily and are named by date, keeping at most 10, so roughly the
                // last ten days of logs remain.
                fileTarget.ArchiveEvery = FileArchivePeriod.Day;
                fileTarget.ArchiveNumbering = ArchiveNumberingMode.Date;
                fileTarget.MaxArchiveFiles = 10;

                // Current log file
                fileTarget.FileName = Path.Combine(logFolder, "Log.txt");

                config.AddTarget("file", fileTarget);

                // Info minimum means the logger.Debug calls in WriteTrace are not written by this
                // fallback; only the TraceEvent copy of those messages reaches the host.
                LoggingRule rule = new LoggingRule("*", LogLevel.Info, fileTarget);
                config.LoggingRules.Add(rule);

                logFactory = new LogFactory(config);
                #endregion
            }

            return loadedSuccessfully;
        }
        #endregion

        /// <summary>
        /// Logs the message based on the level of the trace to its respetive families of traces.
        /// </summary>
        /// <param name="msg">The message to be logged</param>
        /// <param name="traceLevel">The class that the message will be attempted to be logged under</param>
        private void WriteTrace(string msg, TraceLevel traceLevel = TraceLevel.Release)
        {
            // The null-conditional invoke skips the event when no COM client has subscribed.
            TraceEvent?.Invoke(msg, (int)traceLevel);
            // Logged at Debug, so normal traces reach the file only if the loaded configuration
            // enables Debug.
            logger.Debug(msg);
        }

        private void WriteErrorTrace(string msg, TraceLevel traceLevel = TraceLevel.Release)
        {
            // The ERROR prefix is added to both the event and the log so the host can tell
            // failures apart by text alone.
            TraceEvent?.Invoke("ERROR: " + msg, (int)traceLevel);
            logger.Error("ERROR: " + msg);
        }

        /// <summary>
        /// Returns the COM port of a known device, or an empty string if the device id is unknown
        /// </summary>
        /// <param name="deviceId">The device id</param>
        private string GetDeviceComPort(int deviceId)
        {
            Device device;
            // Used only inside catch blocks, so an unknown id yields an empty port in the message
            // instead of throwing again.
            return deviceDictionary.TryGetValue(deviceId, out device) ? device.COMPort : string.Empty;
        }

        /// <summary>
        /// Establishes a connection to the com port passed in as a parameter, if a device is not on the port a null device is placed in its place
        /// </summary>
        /// <param name="comPort">Port to establish a connection</param>
        /// <param name="deviceId">The unique id of the connected device</param>
        /// <returns>0 is successful, 1 is a failure</returns>
        public int Connect(string comPort, out int deviceId)
        {
            // deviceId stays -1 on every path that does not end in a successful connect or
            // reconnect.
            int result = FAILURE;
            deviceId = -1;
            try
            {
                this.WriteTrace("Attempting to connect to a device at COM port: " + comPort, TraceLevel.Release);

                //get a device that is located on the com port
                var foundDevice = deviceDictionary.Any(x => x.Value.COMPort == comPort);

                // A port already in the dictionary reuses its id, so reconnecting after Disconnect
                // gives the host the same id back.
                if (foundDevice)
                {
                    //grab the first device found with the com port as a parameter
                    var kvp = deviceDictionary.First(x => x.Value.COMPort == comPort);

                    this.WriteTrace(string.Format("Found a device that was previously connected to on COM port {0} with device id {1}.", comPort, kvp.Key), TraceLevel.Release);

                    //determine if the device is connected
                    if (kvp.Value.Connected)
                    {
                        this.WriteTrace(string.Format("Device {0} is currently connected on COM port {1}.", kvp.Key, comPort), TraceLevel.Release);
                        deviceId = kvp.Key;
                        result = SUCCESS;
                    }
                    else
                    {
                        this.WriteTrace(string.Format("Device {0} is currently not connected on COM port {1}. Attempting to reconnect.", kvp.Key, comPort), TraceLevel.Release);
                        // Reconnect reopens the port on the existing Device, keeping its
                        // ContinuousMode setting.
                        result = kvp.Value.Connect(comPort);
                        if (result != SUCCESS)
                        {
                            this.WriteErrorTrace(string.Format("Failed to reconnect to device {0} on com port {1}.", kvp.Key, comPort), TraceLevel.Release);
                        }
                        else
                        {
                            this.WriteTrace(string.Format("Device {0} is currently connected on COM port {1}.", kvp.Key, comPort), TraceLevel.Release);
                            deviceId = kvp.Key;
                        }
                    }
                }
                else
                {
                    //This is a connection that is not related to any other connection
                    this.WriteTrace("This is a connection that is not related with a previously connected device", TraceLevel.Release);

                    // Uses the shared logFactory so the new device logs to the same targets as the
                    // driver.
                    Device newDevice = new Device(logFactory);
                    result = newDevice.Connect(comPort);

                    if (result != SUCCESS)
                    {
                        this.WriteErrorTrace("Failed to connect to a new device on com port " + comPort + ".", TraceLevel.Release);
                    }
                    else
                    {
                        //put the device in the dictionary with its unique id
                        deviceId = nextID;
                        // The id is consumed only after a successful connect; a failed attempt
                        // neither stores a device nor advances nextID.
                        nextID++;
                        this.WriteTrace(string.Format("New device connected as device id {0} on COM port {1}.", deviceId, comPort), TraceLevel.Release);
                        // A failed new device is never added, so a later Connect on the same port
                        // starts over with a fresh Device.
                        deviceDictionary.Add(deviceId, newDevice);
                    }

                }
            }
            catch (Exception ex)
            {
                this.WriteErrorTrace("Exception occurred while attempting to connect to COM port " + comPort + ". Error Message: " + ex.ToString(), TraceLevel.Release);
                result = FAILURE;
            }

            return result;

        }

        /// <summary>
        /// Closes the connection between the PC and the device
        /// </summary>
        /// <param name="deviceId">The Device id</param>
        /// <returns>0 is successful, 1 is a failure</returns>
        public int Disconnect(int deviceId)
        {
            int result = FAILURE;

            try
            {
                this.WriteTrace(string.Format("Attempting to disconnect from device {0}.", deviceId), TraceLevel.Release);

                // The indexer throws KeyNotFoundException for an unknown id; the catch turns that
                // into FAILURE.
                result = deviceDictionary[deviceId].Disconnect();

                if (result != SUCCESS)
                {
                    this.WriteErrorTrace(string.Format("Failed to disconnect from device {0}.", deviceId), TraceLevel.Release);
                }
                else
                {
                    this.WriteTrace(string.Format("Device {0} is disconnected", deviceId), TraceLevel.Release);
                }
            }
            catch (Exception ex)
            {
                this.WriteErrorTrace(string.Format("Exception occurred while attempting to disconnect from device {0} COM port {1}. Error Message: {2}", deviceId, GetDeviceComPort(deviceId), ex.ToString()), TraceLevel.Release);
                result = FAILURE;
            }

            return result;
        }

        /// <summary>
        /// Sets the fan to spin at a certain speed
        /// </summary>
        /// <param name="deviceId">The device to send the command to</param>
        /// <param name="ramp">The acceleration/deceleration of the fan</param>
        /// <param name="maxRPM">The max speed the fan is to reach</param>
        /// <returns>0 is successful, otherwise a failure</returns>
        public int SetFanSpeed(int deviceId, int ramp, int maxRPM)
        {
            int result = FAILURE;

            try
            {
                this.WriteTrace(string.Format("Attempting to set fan speed on device {0} with a ramp of {1} rpm with a max speed of {2} rpm.", deviceId, ramp, maxRPM), TraceLevel.Release);

                // ramp and maxRPM pass unchecked to Device.SetFanSpeed, which scales them to
                // bytes.
                result = deviceDictionary[deviceId].SetFanSpeed(ramp, maxRPM);

                if (result != SUCCESS)
                {
                    this.WriteErrorTrace(string.Format("Failed to set the fan speed on device {0}.", deviceId), TraceLevel.Release);
                }
                else
                {
                    this.WriteTrace(string.Format("Device {0} has set its fans speed to {1} with a {2} rpm ramp.", deviceId, maxRPM, ramp), TraceLevel.Release);
                }
            }
            catch (Exception ex)
            {
                this.WriteErrorTrace(string.Format("Exception occurred while attempting to set the fan speed on the device {0} COM port {1}. Error Message: {2}", deviceId, GetDeviceComPort(deviceId), ex.ToString()), TraceLevel.Release);
                result = FAILURE;
            }

            return result;
        }

        /// <summary>
        /// Stops the fan on the device if it is spinning
        /// </summary>
        /// <param name="deviceId">The device to send a stop fan command to</param>
        /// <returns>0 is successful, otherwise a failure</returns>
        public int StopFan(int deviceId)
        {
            int result = FAILURE;

            try
            {
                this.WriteTrace(string.Format("Attempting to stop fan on device {0}.", deviceId), TraceLevel.Release);

                result = deviceDictionary[deviceId].StopFan();

                if (result != SUCCESS)
                {
                    this.WriteErrorTrace(string.Format("Failed to stop fan on device {0}.", deviceId), TraceLevel.Release);
                }
                else
                {
                    this.WriteTrace(string.Format("Device {0} has stopped the fan.", deviceId), TraceLevel.Release);
                }
            }
            catch (Exception ex)
            {
                this.WriteErrorTrace(string.Format("Exception occurred while attempting to stop the fan on the device {0} COM port {1}. Error Message: {2}", deviceId, GetDeviceComPort(deviceId), ex.ToString()), TraceLevel.Release);
                result = FAILURE;
            }

            return result;
        }

        /// <summary>
        /// Gets the current speed of the fan
        /// </summary>
        /// <param name="deviceId">The device to get the speed of the fan from</param>
        /// <param name="FanSpeed">current speed of the fan</param>
        /// <returns>0 is successful, otherwise a failure</returns>
        public int GetFanSpeed(int deviceId, out int FanSpeed)
        {
            int result = FAILURE;
            FanSpeed = -1;

            try
            {
                this.WriteTrace(string.Format("Attempting to get fan speed on device {0}.", deviceId), TraceLevel.Release);

                // Device.GetFanSpeed returns the speed itself, or -1 or 1 on failure, so the value
                // is decoded here into a status plus out parameter.
                result = deviceDictionary[deviceId].GetFanSpeed();
                
                // -1 means communication or command building failed inside Device.GetFanSpeed.
                if(result == -1)
                {
                    this.WriteErrorTrace(string.Format("Failed to get the fan speed on device {0}.", deviceId), TraceLevel.Release);
                }
                else if (result == FAILURE)
                {
                    this.WriteErrorTrace(string.Format("Received a invalid response while trying to get the fan speed on device {0}.", deviceId), TraceLevel.Release);
                    result = FAILURE;
                }
                else
                {
                    this.WriteTrace(string.Format("Device {0} is at a fan speed of {1} rpm.", deviceId, result), TraceLevel.Release);
                    // Any other value, including 0 for a stopped fan, is taken as the speed in
                    // rpm.
                    FanSpeed = result;
                    result = SUCCESS;
                }
            }
            catch (Exception ex)
            {
                this.WriteErrorTrace(string.Format("Exception occurred while attempting to get the fan speed on the device {0} COM port {1}. Error Message: {2}", deviceId, GetDeviceComPort(deviceId), ex.ToString()), TraceLevel.Release);
                result = FAILURE;
            }

            return result;
        }

        /// <summary>
        /// Get the current status of the fan motor
        /// </summary>
        /// <param name="deviceId">The device to send a request to</param>
        /// <param name="MotorStatus">The current Motor status code</param>
        /// <param name="MotorStatusMessage">The current Motor status code's message</param>
        /// <returns>0 is successful, 1 is a failure</returns>
        public int GetMotorStatus(int deviceId, out int MotorStatus, out string MotorStatusMessage)
        {
            int result = FAILURE;
            // 0xFF stays as the reported status whenever the read fails, matching the failure
            // value Device uses.
            MotorStatus = 0xFF;
            MotorStatusMessage = string.Empty;

            try
            {
                this.WriteTrace(string.Format("Attempting to get the fan motor status on device {0}.", deviceId), TraceLevel.Release);

                byte statusCode = deviceDictionary[deviceId].GetMotorStatus();

                // 255 is the only value Device returns when no response was read; every other byte
                // is a status.
                if(statusCode == 255)
                {
                    this.WriteErrorTrace(string.Format("Failed to get the fan motor status on device {0}.", deviceId), TraceLevel.Release);
                    result = FAILURE;           
                }
                else
                {
                    // Only single-bit values match a named case; a byte with several fault bits
                    // set falls to default, which reports them as faults.
                    switch (statusCode)
                    {
                        case LockedMotor:
                            MotorStatus = statusCode;
                            MotorStatusMessage = "Locked motor.";
                            this.WriteTrace(string.Format("Device {0} has a motor status of {1} with message: {2}.", deviceId, statusCode, MotorStatusMessage), TraceLevel.Release);
                            result = SUCCESS;
                            break;

                        case HallFailure:
                            MotorStatus = statusCode;
                            MotorStatusMessage = "Hall failure / Back EMF failure.";
                            this.WriteTrace(string.Format("Device {0} has a motor status of {1} with message: {2}.", deviceId, statusCode, MotorStatusMessage), TraceLevel.Release);
                            result = SUCCESS;
                            break;

                        case MotorOverheat:
                            MotorStatus = statusCode;
                            MotorStatusMessage = "Motor is overheated.";
                            this.WriteTrace(string.Format("Device {0} has a motor status of {1} with message: {2}.", deviceId, statusCode, MotorStatusMessage), TraceLevel.Release);
                            result = SUCCESS;
                            break;

                        case BadFan:
                            MotorStatus = statusCode;
                            MotorStatusMessage = "The fan is bad.";
                            this.WriteTrace(string.Format("Device {0} has a motor status of {1} with message: {2}.", deviceId, statusCode, MotorStatusMessage), TraceLevel.Release);
                            result = SUCCESS;
                            break;

                        case MasterSlaveError:
                            MotorStatus = statusCode;
                            MotorStatusMessage = "Master-Slave communication error.";
                            this.WriteTrace(string.Format("Device {0} has a motor status of {1} with message: {2}.", deviceId, statusCode, MotorStatusMessage), TraceLevel.Release);
                            result = SUCCESS;
                            break;

                        case ElectroicsOverheat:
                            MotorStatus = statusCode;
                            MotorStatusMessage = "Electronics module is overheated.";
                            this.WriteTrace(string.Format("Device {0} has a motor status of {1} with message: {2}.", deviceId, statusCode, MotorStatusMessage), TraceLevel.Release);
                            result = SUCCESS;
                            break;

                        case 0:
                            MotorStatus = statusCode;
                            MotorStatusMessage = "No errors currently being reported by the device.";
                            this.WriteTrace(string.Format("Device {0} has a motor status of {1} with message: {2}.", deviceId, statusCode, MotorStatusMessage), TraceLevel.Release);
                            result = SUCCESS;
                            break;

                        // Unlisted codes still count as success; the raw byte is passed out for
                        // the caller to interpret, and any fault bits in it are reported as faults.
                        default:
                            MotorStatus = statusCode;
                            MotorStatusMessage = "Code is a non-error code.";
                            if ((statusCode & (LockedMotor | HallFailure | MotorOverheat | BadFan | MasterSlaveError | ElectroicsOverheat)) != 0)
                            {
                                MotorStatusMessage = "Faults are being reported by the device.";
                            }
                            this.WriteTrace(string.Format("Device {0} has a motor status of {1} with message: {2}.", deviceId, statusCode, MotorStatusMessage), TraceLevel.Release);
                            result = SUCCESS;
                            break;
                    }
                }
            }
            catch(Exception ex)
            {
                this.WriteErrorTrace(string.Format("Exception occurred while attempting to get the motor status on the device {0} COM port {1}. Error Message: {2}", deviceId, GetDeviceComPort(deviceId), ex.ToString()), TraceLevel.Release);
                result = FAILURE;
            }

            return result;
        }

        /// <summary>
        /// Sets whether the fan keeps spinning when the device is disconnected (0 stops the fan on disconnect)
        /// </summary>
        /// <param name="deviceId">The device to configure</param>
        /// <param name="continuousMode">The continuous mode value</param>
        /// <returns>0 is successful, 1 is a failure</returns>
        public int SetContinuousMode(int deviceId, int continuousMode)
        {
            int result = FAILURE;

            try
            {
                this.WriteTrace(string.Format("Attempting to set the continuous mode on device {0}.", deviceId), TraceLevel.Release);

                // Only stored on the Device; it is read in Device.Disconnect to decide whether the
                // fan is stopped first.
                deviceDictionary[deviceId].ContinuousMode = continuousMode;

                result = SUCCESS;

                this.WriteTrace(string.Format("Continuous mode set to {0} on device {1}.", continuousMode, deviceId), TraceLevel.Release);
            }
            catch(Exception ex)
            {
                this.WriteErrorTrace(string.Format("Exception occurred while attempting to set the continuous mode on the device {0} COM port {1}. Error Message: {2}", deviceId, GetDeviceComPort(deviceId), ex.ToString()), TraceLevel.Release);
                result = FAILURE;
            }

            return result;
        }

        /// <summary>
        /// Represents a level of debugging
        /// </summary>
        internal enum TraceLevel
        {
            /// <summary>
            /// Release displays general status messages using a non-modal window
            /// </summary>
            Release = 1,
            /// <summary>
            /// Debug level will display messages and errors with details that have teh possibility of being annoying using a popup window
            /// </summary>
            Debug = 2
        }
    }
}
