/*
 * Tests every library call end to end against a controller that is created for each test on a
 * fresh temporary link path. The constructor opens the port and Dispose closes it and deletes the
 * link. The library keeps a single static port, so parallel runs are turned off; otherwise one
 * test could close or replace another test's connection. Several tests close the port partway
 * through to check the not-open results, and Dispose still runs its close afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelsaLio
{
    //each test talks to a stand-in controller of its own through the library's one static port
    public class PelsaLioraryTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so a new GUID gives every test its own
        /// link path.
        /// </summary>
        string port = Path.Combine(Path.GetTempPath(), "ttyMMC-" + Guid.NewGuid().ToString("N"));

        public PelsaLioraryTests()
        {
            // The controller is not kept in a field. Its background thread keeps it answering
            // after the constructor returns.
            new MmcController(port);
            PelsaLiorary.openComPortMMC(port);
        }

        public void Dispose()
        {
            PelsaLiorary.closeComPortMMC();
            File.Delete(port);
        }

        [Fact]
        public void openAndClose()
        {
            Assert.True(PelsaLiorary.closeComPortMMC());
            Assert.Equal("COM Port Not Open", PelsaLiorary.pollValue("1", "VEL"));
            Assert.False(PelsaLiorary.writeCommandToMMC("1", "VEL2"));
            // Opening a link that does not exist is expected to throw UnauthorizedAccessException,
            // not to return false.
            Assert.Throws<UnauthorizedAccessException>(() => PelsaLiorary.openComPortMMC(port + "-none"));
            Assert.True(PelsaLiorary.openComPortMMC(port));
        }

        [Fact]
        public void sendAndQuery()
        {
            Assert.True(PelsaLiorary.writeCommandToMMC("1", "VEL2.5"));
            Assert.Equal(2.5f, float.Parse(PelsaLiorary.cleanText(PelsaLiorary.pollValue("1", "VEL"))));
        }

        [Fact]
        public void status()
        {
            // An idle axis with no errors is reported as 8, which sets only bit 3.
            Assert.Equal(new[] { false, false, false, true, false, false, false, false }, PelsaLiorary.statusPoll("1"));
            PelsaLiorary.writeCommandToMMC("1", "MVA5");
            Assert.False(PelsaLiorary.statusPoll("1")[3]);
            // EST stops the move, so bit 3 is set again. The unknown FOO records an error, which
            // adds 128, so bit 7 is set as well.
            PelsaLiorary.writeCommandToMMC("1", "EST");
            PelsaLiorary.writeCommandToMMC("1", "FOO");
            Assert.Equal(new[] { false, false, false, true, false, false, false, true }, PelsaLiorary.statusPoll("1"));
            PelsaLiorary.closeComPortMMC();
            Assert.All(PelsaLiorary.statusPoll("1"), Assert.False);
        }

        [Fact]
        public void position()
        {
            Assert.Equal(new[] { 0f, 0f }, PelsaLiorary.positionPoll("1"));
            PelsaLiorary.writeCommandToMMC("1", "VEL10");
            PelsaLiorary.writeCommandToMMC("1", "MVA1.5");
            PelsaLiorary.waitForStop("1", 0);
            // Both entries of the returned pair are expected to hold the same position.
            Assert.Equal(new[] { 1.5f, 1.5f }, PelsaLiorary.positionPoll("1"));
            PelsaLiorary.writeCommandToMMC("1", "MVR-2");
            PelsaLiorary.waitForStop("1", 0);
            // MVR is relative to the current position: 1.5 − 2 = −0.5.
            Assert.Equal(new[] { -0.5f, -0.5f }, PelsaLiorary.positionPoll("1"));
        }

        [Fact]
        public void velocity()
        {
            PelsaLiorary.writeCommandToMMC("1", "VEL4");
            PelsaLiorary.writeCommandToMMC("1", "MVA1");
            // This is sampled right after MVA1, while the 1-unit move at speed 4 is still running,
            // so the reported speed equals the set velocity.
            Assert.Equal(4f, PelsaLiorary.velocityPoll("1"));
            PelsaLiorary.waitForStop("1", 0);
            Assert.Equal(0f, PelsaLiorary.velocityPoll("1"));
        }

        [Fact]
        public void errors()
        {
            PelsaLiorary.writeCommandToMMC("1", "FOO1");
            // The error text holds the whole line that was sent, axis name included. Reading the
            // errors clears them, so the second read reports none.
            Assert.Contains("1FOO1", PelsaLiorary.getErrors("1"));
            Assert.Contains("No errors", PelsaLiorary.getErrors("1"));
            PelsaLiorary.closeComPortMMC();
            Assert.Equal("COM Port Not Open", PelsaLiorary.getErrors("1"));
        }

        [Fact]
        public void waitForStop()
        {
            PelsaLiorary.writeCommandToMMC("1", "VEL5");
            PelsaLiorary.writeCommandToMMC("1", "MVA1");
            Stopwatch clock = Stopwatch.StartNew();
            // At velocity 5 the 1-unit move takes about 0.2 s, well inside both the 2000 ms limit
            // and the 1500 ms check.
            Assert.True(PelsaLiorary.waitForStop("1", 2000));
            Assert.True(clock.ElapsedMilliseconds < 1500);
            Assert.Equal(1f, PelsaLiorary.positionPoll("1")[0]);

            PelsaLiorary.writeCommandToMMC("1", "MVA10");
            // Going from 1 to 10 at velocity 5 takes about 1.8 s, so the 100 ms wait times out.
            // The axis is then expected to have stopped partway, between 1.01 and 9.
            Assert.False(PelsaLiorary.waitForStop("1", 100));
            Assert.True(PelsaLiorary.statusPoll("1")[3]);
            Assert.InRange(PelsaLiorary.positionPoll("1")[0], 1.01f, 9f);
        }

        [Fact]
        public void moveTime()
        {
            PelsaLiorary.writeCommandToMMC("1", "VEL10");
            PelsaLiorary.writeCommandToMMC("1", "ACC3");
            Assert.Equal(15, PelsaLiorary.calcMoveTime("1", 100));
            PelsaLiorary.writeCommandToMMC("1", "ACC10");
            Assert.Equal(4, PelsaLiorary.calcMoveTime("1", 25));
        }
    }
}
