/*
 * Runs each library call once against the controller on the serial port named by the first
 * argument. It opens the port, sets and reads the speed settings, starts an absolute move and
 * samples status, speed and position, then cuts a relative move short with a timed wait, provokes
 * an error and reads it back, and closes the port.
 */
using System;

namespace PelsaLio
{
    public class Program
    {
        //runs the library's jobs on axis 1 of the controller on the port given
        public static void Main(string[] args)
        {
            string axis = "1";
            // With no argument, args[0] throws IndexOutOfRangeException before any port is opened.
            Console.WriteLine("open: " + PelsaLiorary.openComPortMMC(args[0]));
            // The && short-circuits, so ACC4 is sent only when VEL2 was written successfully.
            Console.WriteLine("set VEL2, ACC4: " + (PelsaLiorary.writeCommandToMMC(axis, "VEL2") && PelsaLiorary.writeCommandToMMC(axis, "ACC4")));
            Console.WriteLine("velocity: " + PelsaLiorary.cleanText(PelsaLiorary.pollValue(axis, "VEL")));
            Console.WriteLine("move time for 1: " + PelsaLiorary.calcMoveTime(axis, 1));

            Console.WriteLine("start MVA1: " + PelsaLiorary.writeCommandToMMC(axis, "MVA1"));
            Console.WriteLine("status bits 0-7 while moving: " + string.Join(",", PelsaLiorary.statusPoll(axis)));
            Console.WriteLine("velocity while moving: " + PelsaLiorary.velocityPoll(axis));
            // The tests pass 0 here too, and they expect the move to have finished when the call
            // returns.
            PelsaLiorary.waitForStop(axis, 0);
            float[] pos = PelsaLiorary.positionPoll(axis);
            Console.WriteLine("position after waitForStop: " + pos[0] + "," + pos[1]);

            PelsaLiorary.writeCommandToMMC(axis, "MVR10");
            Console.WriteLine("waitForStop(300) stopped in time: " + PelsaLiorary.waitForStop(axis, 300));
            pos = PelsaLiorary.positionPoll(axis);
            Console.WriteLine("position after MVR10 cut short by the e-stop: " + pos[0] + "," + pos[1]);

            // FOO is not a command the controller knows, so it leaves an error for getErrors to
            // report.
            PelsaLiorary.writeCommandToMMC(axis, "FOO1");
            Console.WriteLine("errors: " + PelsaLiorary.getErrors(axis).Trim());
            Console.WriteLine("close: " + PelsaLiorary.closeComPortMMC());
        }
    }
}
