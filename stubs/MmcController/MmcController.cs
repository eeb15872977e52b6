// Stand-in for the MMC motion controller device, not part of the library: a plain replacement
// that answers the library's commands on a Linux pseudo-terminal, so that its jobs run here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PelsaLio
{
    public class MmcController
    {
        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int read(int fd, byte[] buffer, int count);
        [DllImport("libc")] static extern int write(int fd, byte[] buffer, int count);

        class Axis
        {
            public double pos, target, velocity = 1, acceleration = 10, moveVelocity;
            public bool moving;
            public Stopwatch clock = new Stopwatch();
            public List<string> errors = new List<string>();

            public double position()
            {//position follows the clock until the target is reached
                if (moving)
                {
                    double gone = moveVelocity * clock.Elapsed.TotalSeconds;
                    if (gone < Math.Abs(target - pos)) { return pos + Math.Sign(target - pos) * gone; }
                    pos = target;
                    moving = false;
                }
                return pos;
            }

            public void moveTo(double to)
            {
                pos = position();
                target = to;
                moveVelocity = velocity;
                moving = true;
                clock.Restart();
            }
        }

        int master;
        Dictionary<string, Axis> axes = new Dictionary<string, Axis>();

        public MmcController(string link)
        {
            master = posix_openpt(0x102); //O_RDWR | O_NOCTTY
            grantpt(master);
            unlockpt(master);
            File.Delete(link);
            File.CreateSymbolicLink(link, Marshal.PtrToStringAnsi(ptsname(master)));
            new Thread(serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            new MmcController(args[0]);
            Console.WriteLine(args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        void serve()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            StringBuilder line = new StringBuilder();
            byte[] buffer = new byte[256];
            while (true)
            {
                int count = read(master, buffer, buffer.Length);
                if (count <= 0) { Thread.Sleep(50); continue; } //I/O error while nothing holds the slave open

                foreach (char c in Encoding.ASCII.GetString(buffer, 0, count))
                {
                    if (c != '\n' && c != '\r') { line.Append(c); continue; }
                    if (line.Length > 0) { answer(line.ToString()); }
                    line.Clear();
                }
            }
        }

        void answer(string line)
        {//axis name (digits), three-letter mnemonic, then the argument or "?"
            int i = 0;
            while (i < line.Length && char.IsDigit(line[i])) { i++; }
            string name = line.Substring(0, i);
            string mnemonic = line.Substring(i, Math.Min(3, line.Length - i)).ToUpperInvariant();
            string argument = line.Substring(Math.Min(i + 3, line.Length));

            if (!axes.TryGetValue(name, out Axis axis)) { axes[name] = axis = new Axis(); }
            double p = axis.position();

            string reply = argument != "?" ? null : mnemonic switch
            {
                "POS" => p.ToString("F6") + "," + p.ToString("F6"),
                "VEL" => axis.velocity.ToString(),
                "ACC" => axis.acceleration.ToString(),
                "VRT" => (axis.moving ? axis.moveVelocity : 0).ToString(),
                "STA" => ((axis.moving ? 0 : 8) | (axis.errors.Count > 0 ? 128 : 0)).ToString(),
                "ERR" => axis.errors.Count == 0 ? "No errors" : string.Join("\n\r#", axis.errors),
                _ => null
            };

            if (reply != null)
            {
                if (mnemonic == "ERR") { axis.errors.Clear(); }
                byte[] bytes = Encoding.ASCII.GetBytes("#" + reply + "\n\r");
                write(master, bytes, bytes.Length);
                return;
            }

            bool number = double.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out double n);
            if (mnemonic == "EST" && argument == "") { axis.pos = p; axis.moving = false; }
            else if (mnemonic == "VEL" && number && n > 0) { axis.velocity = n; }
            else if (mnemonic == "ACC" && number) { axis.acceleration = n; }
            else if (mnemonic == "MVA" && number) { axis.moveTo(n); }
            else if (mnemonic == "MVR" && number) { axis.moveTo(p + n); }
            else { axis.errors.Add("Unknown command " + line); }
        }
    }
}
