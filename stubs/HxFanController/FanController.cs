// Stand-in for the HxFan controller, the fan device that these machines lack. It creates a
// pseudo-terminal, links its slave end at the path it is given so that the LormeFen driver opens
// that path as its COM port, and answers the driver's frames on the master end until it is stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace HxFanController
{
    /// <summary>
    /// Keeps the controller's state (motor status, target speed, EEPROM registers) and answers the
    /// frames laid out by Device.CreateCommand.
    /// </summary>
    public class FanController
    {
        /// <summary>
        /// posix_openpt flags: read and write, and not the controlling terminal of this process.
        /// </summary>
        const int O_RDWR = 0x2;
        const int O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)]
        static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        static extern int unlockpt(int fd);

        [DllImport("libc")]
        static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        /// <summary>
        /// The motor status byte that get status reports.
        /// </summary>
        readonly byte motorStatus;

        /// <summary>
        /// The data byte of the last set target speed command.
        /// </summary>
        byte targetSpeed;

        /// <summary>
        /// The EEPROM registers written by the driver; register 0x11 scales the target speed.
        /// </summary>
        readonly byte[] registers = new byte[256];

        /// <summary>
        /// Creates a controller that reports the given motor status.
        /// </summary>
        /// <param name="motorStatus">The motor status byte</param>
        public FanController(byte motorStatus)
        {
            this.motorStatus = motorStatus;
        }

        /// <summary>
        /// Starts the stand-in: HxFanController &lt;path&gt; [status], the status a hex byte.
        /// </summary>
        /// <returns>1 when the pseudo-terminal cannot be made; otherwise it serves until stopped</returns>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: HxFanController <path> [motor status, a hex byte]");
                return 1;
            }

            byte status = args.Length > 1 ? Convert.ToByte(args[1], 16) : (byte)0x00;

            int master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                Console.Error.WriteLine("Could not create a pseudo-terminal, error " + Marshal.GetLastPInvokeError() + ".");
                return 1;
            }

            File.Delete(args[0]);
            File.CreateSymbolicLink(args[0], Marshal.PtrToStringAnsi(ptsname(master)));
            Console.WriteLine(args[0]);

            new FanController(status).Serve(master);
            return 0;
        }

        /// <summary>
        /// Reads frames from the master end and writes their answers back, for as long as the
        /// process runs.
        /// </summary>
        /// <param name="master">The master end of the pseudo-terminal</param>
        void Serve(int master)
        {
            var pending = new List<byte>();
            var chunk = new byte[64];

            while (true)
            {
                int count = (int)read(master, chunk, (IntPtr)chunk.Length);
                if (count <= 0)
                {
                    // EIO while nobody holds the slave end open: the driver may open it again later.
                    Thread.Sleep(100);
                    continue;
                }

                pending.AddRange(new ArraySegment<byte>(chunk, 0, count));

                // The top three bits of byte 1 give the data byte count; header and checksum add four.
                while (pending.Count > 0 && pending.Count >= (pending[0] >> 5) + 4)
                {
                    int length = (pending[0] >> 5) + 4;
                    byte[] frame = pending.GetRange(0, length).ToArray();
                    pending.RemoveRange(0, length);

                    byte[] answer = this.Answer(frame);
                    Console.WriteLine("frame " + BitConverter.ToString(frame) + " answer " + (answer == null ? "none" : BitConverter.ToString(answer)));
                    if (answer != null)
                    {
                        write(master, answer, (IntPtr)answer.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Carries out one frame.
        /// </summary>
        /// <param name="frame">The whole frame, checksum included</param>
        /// <returns>The answer frame, or null when the checksum is wrong or the command unknown</returns>
        byte[] Answer(byte[] frame)
        {
            if (Checksum(frame, frame.Length - 1) != frame[frame.Length - 1])
            {
                return null;
            }

            byte[] data;
            switch (frame[1] & 0xE0)
            {
                case 0x00:
                    // Get status: the motor status, then a zero byte.
                    data = new byte[] { this.motorStatus, 0x00 };
                    break;
                case 0x20:
                    // Get speed: the actual speed on the driver's scale, where 250 is full speed.
                    data = new byte[] { (byte)(this.targetSpeed * this.registers[0x11] * 250 / (255 * 255)) };
                    break;
                case 0x40:
                    this.targetSpeed = frame[3];
                    data = new byte[0];
                    break;
                case 0xC0:
                    this.registers[frame[3]] = frame[4];
                    data = new byte[0];
                    break;
                default:
                    return null;
            }

            var answer = new byte[data.Length + 4];
            answer[0] = (byte)((data.Length << 5) | 0x15);
            answer[1] = frame[1];
            answer[2] = frame[2];
            data.CopyTo(answer, 3);
            answer[answer.Length - 1] = Checksum(answer, answer.Length - 1);
            return answer;
        }

        /// <summary>
        /// The XOR of the first bytes of a frame, XOR 0xFF.
        /// </summary>
        /// <param name="frame">The frame</param>
        /// <param name="count">How many bytes the checksum covers</param>
        static byte Checksum(byte[] frame, int count)
        {
            byte checksum = 0xFF;
            for (int i = 0; i < count; i++)
            {
                checksum ^= frame[i];
            }

            return checksum;
        }
    }
}
