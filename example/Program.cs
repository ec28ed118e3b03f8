// Plays the part of the lab-automation host: it creates LormeFen.LormeFen once, prints every
// TraceEvent, and makes one ILormeFen call for each command line read from standard input.
using System;

namespace LormeFenExample
{
    /// <summary>
    /// Reads commands such as "Connect /tmp/ttyHxFan" or "SetFanSpeed 1 50 3400" until the end of input.
    /// </summary>
    public static class Program
    {
        const string Commands = "Commands: Connect <port>, Disconnect <id>, SetFanSpeed <id> <targetPercent> <maxRPM>, StopFan <id>, GetFanSpeed <id>, GetMotorStatus <id>, SetContinuousMode <id> <mode>, Abort";

        public static int Main()
        {
            var driver = new LormeFen.LormeFen();
            driver.TraceEvent += (message, traceLevel) => Console.WriteLine("trace " + traceLevel + ": " + message);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                try
                {
                    Console.WriteLine(Call(driver, words));
                }
                catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is OverflowException)
                {
                    Console.WriteLine(Commands);
                }
            }

            return 0;
        }

        /// <summary>
        /// Makes the ILormeFen call that a command line names.
        /// </summary>
        /// <returns>The return code and the out values</returns>
        static string Call(LormeFen.ILormeFen driver, string[] words)
        {
            switch (words[0])
            {
                case "Connect":
                    int result = driver.Connect(words[1], out int deviceId);
                    return "Connect returned " + result + ", deviceId " + deviceId;
                case "Disconnect":
                    return "Disconnect returned " + driver.Disconnect(int.Parse(words[1]));
                case "SetFanSpeed":
                    return "SetFanSpeed returned " + driver.SetFanSpeed(int.Parse(words[1]), int.Parse(words[2]), int.Parse(words[3]));
                case "StopFan":
                    return "StopFan returned " + driver.StopFan(int.Parse(words[1]));
                case "GetFanSpeed":
                    result = driver.GetFanSpeed(int.Parse(words[1]), out int fanSpeed);
                    return "GetFanSpeed returned " + result + ", fanSpeed " + fanSpeed;
                case "GetMotorStatus":
                    result = driver.GetMotorStatus(int.Parse(words[1]), out int motorStatus, out string motorStatusMessage);
                    return "GetMotorStatus returned " + result + ", motorStatus 0x" + motorStatus.ToString("X2") + " " + motorStatusMessage;
                case "SetContinuousMode":
                    return "SetContinuousMode returned " + driver.SetContinuousMode(int.Parse(words[1]), int.Parse(words[2]));
                case "Abort":
                    driver.Abort();
                    return "Abort returned";
                default:
                    return Commands;
            }
        }
    }
}
