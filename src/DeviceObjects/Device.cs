using System;
using System.Linq;
using NLog;

namespace LormeFen.DeviceObjects
{
    /// <summary>
    /// Object that represents a Device on the end of the serial port and sends commands to the Quasavel HxFan Controller
    /// </summary>
    public class Device
    {
        /// <summary>
        /// Device Max speed
        /// </summary>
        const int MAX_FANSPEED = 3400;
        /// <summary>
        /// Max bytes that can be sent to a device 
        /// </summary>
        const int MAX_DATABYTES = 7;
        /// <summary>
        /// Max command size that can be sent to a device
        /// </summary>
        const int MAX_COMMANDSIZE = 11;
        /// <summary>
        /// A masking value to create a firt byte
        /// </summary>
        const byte PREAMBLE_MASK = PREAMBLE_MASK_0BYTE | 0x15;
        /// <summary>
        /// Preamble values whose bits from 5 up give the number of data bytes CreateCommand copies:
        /// 0x00 is none, 0x20 one, 0x40 two.
        /// </summary>
        const byte PREAMBLE_MASK_0BYTE = 0x00;
        const byte PREAMBLE_MASK_1BYTE = 0x20;
        const byte PREAMBLE_MASK_2BYTE = 0x40;

        /// <summary>
        /// A masking value to create the second byte
        /// </summary>
        const byte CMD_ADDR_MASK = 0x01;
        /// <summary>
        /// Values for the second byte; CreateCommand ORs in 0x01.
        /// </summary>
        const byte CMD_MASK_GETSTATUS = 0x00;
        const byte CMD_MASK_GETSPEED = 0x20;
        const byte CMD_MASK_SETTARGETSPEED = 0x40;
        const byte CMD_MASK_RESET = 0x60;
        const byte CMD_MASK_WRITE_EEPROM = 0xC0;
        const byte CMD_MASK_READ_EEPROM = 0xE0;

        const byte GETSTATUS_MOTOR = 0x00;
        const byte GETSTATUS_TARGETVALUE = 0x06;
        const byte GETSTATUS_ACTUALVALUE = 0x07;

        const byte FAN_GROUP = 0x01;

        /// <summary>
        /// A masking value for the checksum
        /// </summary>
        const byte CHECKSUM_MASK = 0xFF;

        /// <summary>
        /// the serial com object to enable the COM object to communicate with the device
        /// </summary>
        SerialCommunicator serialCom;

        /// <summary>
        /// Kept so loggers come from the factory passed in by LormeFen.
        /// </summary>
        LogFactory logFactory;
        readonly ILogger deviceLogger;

        /// <summary>
        /// Set before the port is opened, so a failed connect still records the port; LormeFen
        /// matches devices on this field.
        /// </summary>
        public string COMPort;
        public int ContinuousMode;
        /// <summary>
        /// Tracked locally from successful commands and speed reads; Disconnect uses it to decide
        /// whether to send a stop.
        /// </summary>
        bool spinning;
        
        /// <summary>
        /// Boolean value to determine if a device is connected
        /// </summary>
        public bool Connected { get{ return serialCom.Connected;} }

        /// <summary>
        /// The default constructor to create a device
        /// </summary>
        public Device()
        {
            COMPort = string.Empty;

            // Parameterless construction uses a null logger, so this device writes no log output.
            logFactory = new LogFactory();
            deviceLogger = logFactory.CreateNullLogger();

            serialCom = new SerialCommunicator(deviceLogger);

            ContinuousMode = 0;

            spinning = false;
        }

        /// <summary>
        /// Consturctor for a new device
        /// </summary>
        /// <param name="loggerFactory">The factory used to create the device and communicator loggers</param>
        public Device(LogFactory loggerFactory)
        {
            COMPort = string.Empty;

            logFactory = loggerFactory;

            deviceLogger = loggerFactory.GetLogger("HxFan Device");

            serialCom = new SerialCommunicator(loggerFactory.GetLogger("HxFan Communicator"));

            ContinuousMode = 0;


            spinning = false;
        }
        
        /// <summary>
        /// Connects to the device with its respective port. 
        /// </summary>
        /// <param name="comPort">The port to connect to.</param>
        /// <returns>0 is successful, 1 is a failure.</returns>
        public int Connect(string comPort)
        {
            // Returns 0 on success, 1 on failure.
            int result = 1;

            try
            {
                deviceLogger.Debug("Attempting to connect to a device at com port " + comPort + ".");
                this.COMPort = comPort;

                result = serialCom.Connect(comPort);

                if(result == 0)
                {
                    deviceLogger.Debug("Device connected successfully on " + comPort + ".");
                    // An initial speed read after opening lets spinning reflect a fan that was
                    // already running; its result does not affect the connect result.
                    this.GetFanSpeed();
                }
                else
                {
                    deviceLogger.Error("Device could not connect on " + comPort + " port.");
                }
                
            }
            catch(Exception ex)
            {
                deviceLogger.Error("Error occurred while trying to connect to the device on " + comPort + " port. Error message: " + ex.Message);
                result = 1;
            }
            
            return result;
        }

        /// <summary>
        /// Disconnects from the device
        /// </summary>
        /// <returns>0 is successful, 1 is a failure.</returns>
        public int Disconnect()
        {
            int result = 1;

            try
            {
                deviceLogger.Debug("Attempting to disconnect from a device at com port " + this.COMPort + ".");

                // With ContinuousMode 0 a running fan is stopped before the port closes; any other
                // value leaves it spinning. The stop result is ignored.
                if(this.ContinuousMode == 0 && this.spinning)
                {
                    this.StopFan();
                }

                result = serialCom.Disconnect();

                if(result == 0)
                {
                    deviceLogger.Debug("Device disconnected successfully on " + this.COMPort + ".");
                }
                else
                {
                    deviceLogger.Error("Device could not disconnect on " + this.COMPort + " port.");
                }
            }
            catch (Exception ex)
            {
                deviceLogger.Error("Error occurred while trying to disconnect from the device on " + this.COMPort + " port. Error message: " + ex.Message);
                result = 1;
            }

            return result;
        }

        /// <summary>
        /// The command to get the device to spin at a specific RPM
        /// </summary>
        /// <param name="ramp">Acceleration / deceleration rate of the fan</param>
        /// <param name="maxRPM">The max speed the fan will reach</param>
        /// <returns>0 is successful, otherwise a failure.</returns>
        public int SetFanSpeed(int ramp, int maxRPM)
        {
            int result = 1;
            try
            { 
                int bytesToSend = 5;
                int bytesToRead = 4;
                // Preamble 0x20 makes CreateCommand copy one data byte; with 3 header bytes and a
                // checksum the frame is bytesToSend bytes long.
                byte commandCode = CMD_MASK_SETTARGETSPEED;//0x40;
                byte[] cmd = new byte[MAX_COMMANDSIZE];
                var data = new byte[MAX_DATABYTES];
                var goodData = new byte[MAX_COMMANDSIZE];

                //calculate the value to send
                data[0] = (byte)(((float)maxRPM / MAX_FANSPEED) * 255);

                //create the command to send to the device
                result = this.CreateCommand(PREAMBLE_MASK_1BYTE, commandCode, data, out cmd);

                //send the command to the device
                result = this.serialCom.Send(cmd, bytesToSend, bytesToRead, out goodData);

                if(result == 0)
                {
                    // Second command of the pair; it runs only if the first exchange succeeded.
                    bytesToSend = 6; //0x06
                    bytesToRead = 4;

                    commandCode = CMD_MASK_WRITE_EEPROM;//0xC0;
                    cmd = new byte[MAX_COMMANDSIZE];
                    data = new byte[MAX_DATABYTES];
                    goodData = new byte[MAX_COMMANDSIZE];

                    //Data
                    data[0] = 0x11;

                    // Treats ramp as a percent scaled to 0..255: 50 gives 127.5, truncated to 127.
                    data[1] = (byte)(ramp / 100f * 255f);

                    //commmand
                    result = this.CreateCommand(PREAMBLE_MASK_2BYTE, commandCode, data, out cmd);

                    //send the command to the device
                    result = this.serialCom.Send(cmd, bytesToSend, bytesToRead, out goodData);

                    if(result == 0)
                    {
                        // Receive always returns an 11-byte array, so this length check is always
                        // true after a successful Send.
                        if (goodData.Length > 0)
                        {
                            this.spinning = true;
                        }
                        else
                        {
                            deviceLogger.Error("Response from the set fan speed command was empty therefore there was a error while receiving anything in response.");
                            result = 1;
                        }
                    }
                    else
                    {
                        deviceLogger.Error("Communication with the device failed while trying to set the target speed for the fan.");

                        // Communication failures return -1, while exceptions and empty responses
                        // return 1; callers treat any non-zero as failure.
                        result = -1;
                    }
                }
                else
                {
                    deviceLogger.Error("Communication with the device failed while trying to set the max speed for the fan.");

                    result = -1;
                }
            }
            catch(Exception ex)
            {
                //logging
                deviceLogger.Error("Error occurred while trying to send a set fan speed command to the device. Error message: " + ex.Message);

                result = 1;
            }

            return result;
        }

        /// <summary>
        /// The command that tells the device to stop spinning
        /// </summary>
        /// <returns>The deviceCommand status code.</returns>
        public int StopFan()
        {
            int result = 1;
            var bytesToSend = 6;
            var bytesToRead = 4;
            var commandCode = CMD_MASK_WRITE_EEPROM;
            byte[] cmd = new byte[MAX_COMMANDSIZE];
            var data = new byte[MAX_DATABYTES];
            var goodData = new byte[MAX_COMMANDSIZE];

            // The same register write as the second step of SetFanSpeed, with the value 0.
            data[0] = 0x11;
            data[1] = 0x00;

            try
            {
                //commmand
                result = this.CreateCommand(PREAMBLE_MASK_2BYTE, commandCode, data, out cmd);

                //send the command to the device
                result = this.serialCom.Send(cmd, bytesToSend, bytesToRead, out goodData);

                if (result == 0)
                {
                    if (goodData.Length > 0)
                    {
                        this.spinning = false;
                    }
                    else
                    {
                        deviceLogger.Error("Response from the set fan speed command was empty therefore there was a error while receiving anything in response.");
                        result = 1;
                    }
                }
                else
                {
                    deviceLogger.Error("Communication with the device failed.");

                    result = -1;
                }
            }
            catch(Exception ex)
            {
                deviceLogger.Error("Error occurred while trying to stop fan command to the device. Error message: " + ex.Message);
                result = -1;
            }

            return result;
        }

        /// <summary>
        /// The command to request the current fan speed on the device
        /// </summary>
        /// <returns>The device's fan speed.</returns>
        public int GetFanSpeed()
        {
            int result = -1;
            int bytesToSend = 4;
            int bytesToRead = 5;
            // Preamble 0x00 copies no data byte, so the frame is the 3 header bytes and the checksum.
            var commandCode = CMD_MASK_GETSPEED;
            byte[] cmd = new byte[MAX_COMMANDSIZE];
            var data = new byte[MAX_DATABYTES];
            var goodData = new byte[MAX_COMMANDSIZE];
            
            try
            {
                //commmand
                result = this.CreateCommand(PREAMBLE_MASK_0BYTE, commandCode, data, out cmd);

                if (result == 0)
                {
                    //send the command to the device
                    result = this.serialCom.Send(cmd, bytesToSend, bytesToRead, out goodData);

                    if (result == 0)
                    {
                        if (goodData.Length > 0)
                        {
                            // Response byte 3 scaled to rpm with 250 as full scale: 125 gives
                            // 125/250 × 3400 = 1700 rpm. A value of 1 here collides with the
                            // failure code LormeFen checks for.
                            result = (int)((goodData[3] / 250f) * MAX_FANSPEED);

                            // A zero reading does not clear spinning; only a successful StopFan
                            // does.
                            if (result > 0)
                            {
                                this.spinning = true;
                            }
                        }
                        else
                        {
                            deviceLogger.Error("Response from the get fan speed command was empty therefore there was a error while receiving anything in response.");
                            result = 1;
                        }
                    }
                    else
                    {
                        deviceLogger.Error("Communication with the device failed.");
                        result = -1;
                    }
                }
                else
                {
                    deviceLogger.Error("Unable to build get fan speed command.");

                    result = -1;
                }
            }
            catch (Exception ex)
            {
                deviceLogger.Error("Error occurred while trying to send a get fan speed command to the device. Error message: " + ex.Message);

                result = -1;
            }
            return result;
        }

        /// <summary>
        /// The command to request the current status of the fan motor
        /// </summary>
        /// <returns>The Current status of the motor</returns>
        public byte GetMotorStatus()
        {
            byte result = 0xFF;
            int bytesToSend = 5;
            int bytesToRead = 6;
            byte commandCode = CMD_MASK_GETSTATUS;
            byte[] cmd = new byte[MAX_COMMANDSIZE];
            var data = new byte[MAX_DATABYTES];
            var goodData = new byte[MAX_COMMANDSIZE];

            //Data
            data[0] = GETSTATUS_MOTOR;

            try
            {
                //create the command
                if (this.CreateCommand(PREAMBLE_MASK_1BYTE, commandCode, data, out cmd) == 0)
                {
                    //send the command to the device
                    if (this.serialCom.Send(cmd, bytesToSend, bytesToRead, out goodData) == 0)
                    {
                        if (goodData.Length > 0)
                        {
                            // The status byte sits at index 3 of the response, after the three
                            // header bytes.
                            result = goodData[3];
                        }
                        else
                        {
                            deviceLogger.Error("Response from the get motor status command was empty therefore there was a error while receiving anything in response.");

                            result = 0xFF;
                        }
                    }
                    else
                    {
                        deviceLogger.Error("Communication with the device failed.");
                        result = 0xFF;
                    }
                }
                else
                {
                    deviceLogger.Error("Unable to build get fan speed command.");

                    result = 0xFF;
                }
            }
            catch (Exception ex)
            {
                deviceLogger.Error("Error occurred while trying to send a get fan speed command to the device. Error message: " + ex.Message);

                result = 0xFF;
            }

            return result;
        }
        
        /// <summary>
        /// A helper method to create a command for the fan device
        /// </summary>
        /// <param name="preamble">Preamble value; its upper bits give the number of data bytes</param>
        /// <param name="commandCode">The command value placed in the second byte</param>
        /// <param name="data">The data bytes of the command</param>
        /// <param name="command">The complete command including checksum</param>
        /// <returns>0 is successful, 1 is a failure</returns>
        int CreateCommand(byte preamble, byte commandCode, byte[] data, out byte[] command)
        {
            int result = 1;
            command = new byte[0];
            try
            {
                // The top three bits of the preamble give the data byte count: 0x40 >> 5 = 2, 0x20
                // >> 5 = 1, 0x00 >> 5 = 0.
                var dataBytes = preamble >> 5;
                byte byte1 = (byte)(preamble | PREAMBLE_MASK);
                byte byte2 = (byte)(commandCode | CMD_ADDR_MASK);
                byte byte3 = FAN_GROUP;
                byte checksum = 0;
                byte[] cmd = new byte[MAX_COMMANDSIZE];

                command = new byte[MAX_COMMANDSIZE];

                cmd[0] = byte1;
                cmd[1] = byte2;
                cmd[2] = byte3;

                // data must hold at least dataBytes entries; the 11-byte frame allows up to 7 data
                // bytes, the most a 3-bit count can encode.
                for (int i = 0; i < dataBytes; i++)
                {
                    cmd[i + 3] = data[i];
                }

                //calculate checksum
                byte checksumCalc = 0;
                // Checksum is the XOR of the header and data bytes, inverted by XOR with 0xFF;
                // example header 0x55 0x01 0x01 with no data gives 0x55 ^ 0xFF = 0xAA.
                for (int i = 0; i < (dataBytes + 3); i++)
                {
                    checksumCalc ^= cmd[i];
                }
                checksum = (byte)(checksumCalc ^ CHECKSUM_MASK);

                // The checksum directly follows the data, so the frame length is dataBytes + 4.
                cmd[dataBytes + 3] = checksum;

                command = cmd;
                result = 0;
            }
            catch(Exception ex)
            {
                deviceLogger.Error(string.Format("Failed to create command for command code {0}. Error message: {1}", commandCode, ex.Message));
                result = 1;
            }

            return result;
        }
    }
}
