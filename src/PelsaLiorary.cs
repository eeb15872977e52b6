using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Timers;
using System.Globalization;


namespace PelsaLio
{
    public class PelsaLiorary
    {
        public static SerialPort serialPort1;
        public static bool openComPortMMC(string port)
        {
            serialPort1 = new SerialPort();
            serialPort1.PortName = port;
            serialPort1.BaudRate = 38400;
            serialPort1.Parity = Parity.None;
            serialPort1.DataBits = 8;
            serialPort1.StopBits = StopBits.One;

            serialPort1.ReadTimeout = 500;
            serialPort1.WriteTimeout = 500;
            serialPort1.Open();

            // Open throws if the port cannot be opened, so false is returned only when no
            // exception is raised.
            if (serialPort1.IsOpen) { return true; }
            else { return false; }
        }

        public static bool closeComPortMMC()
        {
            serialPort1.Close();
            if (!serialPort1.IsOpen) { return true; }
            else { return false; }
        }

        public static bool writeCommandToMMC(string axis, string command)
        {
            
            // Every command is terminated with newline then carriage return, in that order.
            string message = axis + command + "\n\r";

            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] encoded = encoding.GetBytes(message);


            if (serialPort1.IsOpen)
            {
                serialPort1.Write(encoded,0,encoded.Length);
                return true;
            }
            else {return false;}
        }



        public static string cleanText(string text)
        {//getrid of random unwanted characters
            text = text.Replace("\n", string.Empty);
            text = text.Replace("#", string.Empty);
            text = text.Replace("\r", string.Empty);
            text = text.Replace(" ", string.Empty);
            return text;
        }


        public static string pollValue(string axis, string command)
        {//generic function used to poll value from MMC

            if (serialPort1.IsOpen)
            {
                writeCommandToMMC(axis, command + "?"); //format query and send it to MMC
                // The reply is collected by one ReadExisting after a fixed 50 ms wait. A reply
                // arriving later is left in the buffer and shows up in the next read.
                Thread.Sleep(50);

                string answer = serialPort1.ReadExisting();  //store result

                return answer;
            }

            return "COM Port Not Open";

        }

        public static bool[] statusPoll(string axis)
        {
            int value;

            bool[] status = new bool[8];

            for (int i = 0; i < 8; i++)
            {
                status[i] = false;
            }

            string statusString = null;
            bool intTrue;

            statusString = pollValue(axis, "STA"); //poll value, clean it up, convert it to integer

            if (statusString == null)
            {
                Console.WriteLine("Status Returned Null");
                return status;
            }


            statusString = cleanText(statusString);

            intTrue = int.TryParse(statusString, out value);



            if (intTrue)
            {
                int temp = Int32.Parse(statusString);
                // Anything of 256 or more does not fit the eight status bits, so the all-false
                // array is returned unchanged.
                if (temp >= 256) { return status; }

                // Each step tests temp against one power of two, highest first, and clears that
                // bit when set, so status[i] ends up as bit i of the value. Example: 200 sets bit
                // 7 (leaving 72), bit 6 (leaving 8), then bit 3.
                if ((temp - 127) > 0) { status[7] = true; temp -= 128; } //is the data ready for data bit set to true, and subtract 128 from the value
                if ((temp - 63) > 0) { status[6] = true; temp -= 64; } //ESP stage identified bit set to true, and subtract 64 from the value
                if ((temp - 31) > 0) { status[5] = true; temp -= 32; } //home switch bit set to true. And subtract 32 from value
                if ((temp - 15) > 0) { status[4] = true; temp -= 16; } //axis has been homed bit set to true, And subtract 16 from value
                if ((temp - 7) > 0) { status[3] = true; temp -= 8; }//in motion bit set to true, And subtract 8  from value
                if ((temp - 3) > 0) { status[2] = true; temp -= 4; }//profiler error bit set to true, And subtract 4  from value
                if ((temp - 1) > 0) { status[1] = true; temp -= 2; }//limit switch error bit set to true, And subtract 2  from value
                if (temp > 0) { status[0] = true; }//axis present bit set to true
                
            }
            return status;
        }

        public static float[] positionPoll(string axis)
        {
            float[] pos = new float[2];
            pos[0] = 0;
            pos[1] = 0;

            string posPoll = pollValue(axis, "POS"); // poll value, clean it
            posPoll = cleanText(posPoll);
            int len = posPoll.Length;

            // Shorter replies leave both coordinates at 0. A longer reply with no comma makes
            // comAx[1] throw.
            if (len > 16)
            {
                string[] comAx = posPoll.Split(',');

                pos[0] = float.Parse(comAx[0], CultureInfo.InvariantCulture);
                pos[1] = float.Parse(comAx[1], CultureInfo.InvariantCulture);
            }


            return pos;

        }

        public static float velocityPoll(string axis)
        {
            float velocity = 0;
            
            string velPoll = pollValue(axis, "VRT");
            // Anything still in the buffer after the first read is added on, because the velocity
            // reply can arrive in more than one piece.
            velPoll += serialPort1.ReadExisting();
            velPoll = cleanText(velPoll);

            // float.Parse throws on an empty or non-numeric reply, including the "COM Port Not
            // Open" text.
            velocity = float.Parse(velPoll, CultureInfo.InvariantCulture);

            return velocity;

        }

       public static string getErrors(string axis)
        {
            string error;
            int bytesTo1 = 1; //bytes to read in RX buffer. Want them equal.
            int bytesTo2 = 0;
            writeCommandToMMC(axis, "ERR?");


            Thread.Sleep(50);


            if (serialPort1.IsOpen)
            {
                // Reading only starts once BytesToRead stays the same across a 50 ms gap, so the
                // whole multi-part reply is collected.
                while (bytesTo1 != bytesTo2)
                {
                    bytesTo1 = serialPort1.BytesToRead;
                    Thread.Sleep(50);
                    bytesTo2 = serialPort1.BytesToRead;

                }

                error = serialPort1.ReadExisting();

                return error;
            }

            error = "COM Port Not Open";
            return error;
        }

       
        public static bool waitForStop(string axis, int timeout)
        {
            using System.Timers.Timer aTimer = new System.Timers.Timer();


            bool[] statBytes = new bool[8];

            statBytes = statusPoll(axis);


            Thread.Sleep(20);

            if(timeout == 0)
            {
                // A timeout of zero means wait with no limit. The loop only ends once the status
                // bit becomes set.
                while (!statBytes[3])
                {
                    Thread.Sleep(20);
                    statBytes = statusPoll(axis);
                }
                return true;

            }

            aTimer.Interval = timeout;
            aTimer.Enabled = true;
            aTimer.AutoReset = false;
            
            Console.WriteLine("aTimer Enabled" + aTimer.Enabled.ToString());
            Console.WriteLine("Status Byte" + statBytes[3].ToString());

            // The timer has AutoReset off, so it raises Elapsed once and then stays disabled. That
            // makes Enabled work as a one-shot "time left" flag for this loop.
            while ((!statBytes[3])&&(aTimer.Enabled))  //check in motion bit.  Poll until it's not in motion.
            {
                Console.WriteLine("hi");
                Thread.Sleep(20);
                statBytes = statusPoll(axis);
            }

            // If the bit is still clear here, the loop ended because the timer ran out, not
            // because the bit was seen, and false tells the caller so.
            if (!statBytes[3]) { writeCommandToMMC(axis, "EST"); return false; } //if the loop broke because timer elapsed, send an e - stop
            return true;
        }
       
       

        public static int calcMoveTime(string axis, float moveDistance)  //calculate movement time.  Assumes velocity doesn't change, no e-stop required.
        {
            


            float velocity = 0;
            float accelleration = 0;
            float tempDist = 0;
            int sleepTime = 0;
            string velPoll = null;
            string accPoll = null;


            velPoll = pollValue(axis, "vel");
            accPoll = pollValue(axis, "acc");

            velPoll = cleanText(velPoll);
            accPoll = cleanText(accPoll);

            velocity = float.Parse(velPoll, CultureInfo.InvariantCulture);
            accelleration = float.Parse(accPoll, CultureInfo.InvariantCulture);




            // Velocity is approached in steps of one acceleration, with 2 added to the time per
            // step. Example: velocity 10 and acceleration 3 take four steps, so tempDist is 12 and
            // sleepTime is 8. An acceleration of zero or less never reaches the velocity, so this
            // loop never ends.
            while (tempDist < velocity)
            {
                tempDist += accelleration;
                sleepTime += 2;
            }

            if (sleepTime > 2)
            {
                // The distance covered while speeding up and slowing down is removed, and only
                // what remains is timed at full velocity.
                moveDistance -= (2 * tempDist);
            }

            // The cast truncates toward zero. A velocity of zero gives Infinity or NaN before the
            // cast.
            sleepTime += (int)(moveDistance / velocity);


            return sleepTime;

        }
        
       

    }
}
