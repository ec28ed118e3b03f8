using System;
using System.IO.Ports;
using NLog;

namespace LormeFen.DeviceObjects
{
    /// <summary>
    /// A object that hadles communication between the Venus and the fan device
    /// </summary>
    public class SerialCommunicator
    {
        /// <summary>
        /// The .Net serial port object that is used to establish connections and send commands to
        /// </summary>
        SerialPort serialPort;

        /// <summary>
        /// Supplied by Device; may be a null logger that discards all output.
        /// </summary>
        ILogger comLogger;
        
        /// <summary>
        /// The Port that the device is connected to
        /// </summary>
        string comPort;

        /// <summary>
        /// False both before the first Connect and after Disconnect, since the placeholder port is
        /// never opened.
        /// </summary>
        public bool Connected {get{ return serialPort.IsOpen;} }

        /// <summary>
        /// A constructor for a serial communicator object
        /// </summary>
        /// <param name="logger">The logger that receives the traces of the serial communication</param>
        public SerialCommunicator(ILogger logger)
        {
            comLogger = logger;

            // Unopened placeholder so Connected and Disconnect do not hit a null reference before
            // Connect.
            serialPort = new SerialPort();
            comPort = string.Empty;
        }

        /// <summary>
        /// Creates a new serial port object and connects to the device
        /// </summary>
        /// <param name="port">The port to open</param>
        /// <returns>0 is successful, 1 is a failure</returns>
        public int Connect(string port)
        {
            int result = 1;

            try
            {
                comLogger.Debug("Attempting to open " + port + ".");
                // Each Connect creates a new port object; the previous one is closed first so its
                // handle is released.
                serialPort.Close();
                serialPort = new SerialPort(port, 9600, Parity.None, 8, StopBits.One);
                serialPort.ReadBufferSize = 196;
                serialPort.WriteBufferSize = 196;
                // Reads wait at most 5 seconds; a timeout throws, and Receive reports it as
                // ReadError.
                serialPort.ReadTimeout = 5000;

                serialPort.Open();

                this.comPort = port;

                comLogger.Debug(port + " opened successfully.");

                result = 0;
            }
            catch(Exception ex)
            {
                comLogger.Error("Error while trying to open the " + port + " port. Error message: " + ex.Message);
                result = 1;
            }
            

            return result;
        }

        /// <summary>
        /// Disconnects serial port
        /// </summary>
        /// <returns>0 is successful, 1 is a failure</returns>
        public int Disconnect()
        {
            int result = 1;

            try
            {
                comLogger.Debug("Attempting to disconnect from the " + this.comPort);

                serialPort.Close();
                this.comPort = string.Empty;

                comLogger.Debug("Disconnected successfully.");

                result = 0;
            }
            catch(Exception ex)
            {
                comLogger.Error("Error occurred while trying to close connection. Error message: " + ex.Message);
                result = 1;
            }

            return result;
        }

        /// <summary>
        /// A method to creat a serial communication protocol to communicate with a fan device
        /// </summary>
        /// <param name="msg">The command to send</param>
        /// <param name="bytesToSend">The number of command bytes to write</param>
        /// <param name="bytesToRead">The number of response bytes expected</param>
        /// <param name="resp">The response read from the device</param>
        /// <returns>0 is successful, 1 is a failure</returns>
        public int Send(byte[] msg, int bytesToSend, int bytesToRead, out byte[] resp)
        {
            int result = 1;
            bool commandSent = false;
            bool communicationEstablished = false;
            resp = new byte[11];

            try
            {
                comLogger.Debug("Attempting to send command: " + msg.ConvertToString());
                // Only the first bytesToSend bytes of the 11-byte buffer are written.
                serialPort.Write(msg, 0, bytesToSend);
                comLogger.Debug("Command sent");
                //the code was able to send a command
                commandSent = true;

                comLogger.Debug("Attempting to receive a response from command " + msg.ConvertToString());
                // Receive returns only "Data" or "ReadError"; the "NoData" branch never matches
                // the shown Receive.
                string rsp = this.Receive(bytesToRead, out resp);
                if (rsp == "ReadError")
                {
                    comLogger.Error("Received a read error after command: " + msg.ConvertToString());
                    result = 1;
                    communicationEstablished = false;
                }
                else if (rsp == "NoData")
                {
                    comLogger.Error("Received no data after command: " + msg.ConvertToString());
                    result = 1;
                    communicationEstablished = false;
                }
                else
                {
                    comLogger.Debug("Command: " + msg.ConvertToString() + " Response: " + resp.ConvertToString());
                    communicationEstablished = true;
                    result = 0;
                }
            }
            catch (Exception ex)
            {
                comLogger.Error("Error while trying to communicate with the device");

                //overall catch to log that there was an error
                result = 1;

                // Logs which stage failed; an exception during Write leaves commandSent false and
                // adds no second line.
                if (commandSent)
                {
                    if (communicationEstablished)
                    {
                        comLogger.Error("Error occurred after the device had returned communication. Error message: " + ex.Message + ".");
                    }
                    else
                    {
                        comLogger.Error("Error occurred after the device had sent its command but before data was received. Error message: " + ex.Message + ".");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Receives a message based on a number of bytes expected.
        /// </summary>
        /// <param name="bytesToRead">The number of bytes expected.</param>
        /// <param name="resp">The bytes read from the port.</param>
        /// <returns>"Data" if the response was read, otherwise "ReadError".</returns>
        private string Receive(int bytesToRead, out byte[] resp)
        {
            string result = "ReadError";
            resp = new byte[11];

            try
            {
                byte[] goodData = new byte[11];

                // Serial reads may return fewer bytes than asked, so the loop keeps reading until
                // bytesToRead bytes arrive or a read times out.
                int position = serialPort.Read(goodData, 0, bytesToRead);

                while(position < bytesToRead)
                {
                    position += serialPort.Read(goodData, position, bytesToRead - position);
                }

                result = "Data";

                //fill out array
                resp = goodData;

                //clear the buffer
                serialPort.DiscardInBuffer();
            }
            catch(Exception ex)
            {
                comLogger.Error("Error occurred while trying to receive a message. Error message: " + ex.Message + ".");
                result = "ReadError";

            }
            return result;
        }
    }

    /// <summary>
    /// Formats bytes as space-separated decimal values for the logs: { 1, 255 } gives "1 255 ".
    /// </summary>
    public static class ByteArrayExtentions
    {
        public static string ConvertToString(this byte[] bytes)
        {
            string result = string.Empty;

            foreach(var b in bytes)
            {
                result += b.ToString() + " ";
            }

            return result;
        }
    }
}
