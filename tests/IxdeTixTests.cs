/*
 * Tests the CytaRiaHardware wrapper against its device library, and runs the IxdeTix program as a
 * separate process. All but the failure test get their hardware through ReadyHardware, which
 * initialises from the test output folder and then starts the motors, asserting that both succeed.
 * The sensor tests subscribe the shared static Callback and then clear Finished, so only the calls
 * made during that test are counted. Each finished move is recorded as a (direction, state) pair.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using IxdeTix;
using Xunit;

namespace Tests
{
    public class IxdeTixTests
    {
        /// <summary>
        /// The test output folder serves three roles: the hardware folder, the place where
        /// IxdeTix.exe is looked up, and the program's working directory.
        /// </summary>
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The device keeps the callback past each test, so the delegate lives as long as the
        /// process.
        /// </summary>
        private static readonly List<Tuple<int, bool>> Finished = new List<Tuple<int, bool>>();
        private static readonly CytaRiaHardwareDll.SensorCallback Callback = (direction, state) => Finished.Add(Tuple.Create(direction, state));

        private static CytaRiaHardware ReadyHardware()
        {
            var hardware = new CytaRiaHardware();
            Assert.True(hardware.InitHardware(Folder));
            Assert.True(hardware.InitMotors());
            return hardware;
        }

        [Fact]
        public void EachOperationReachesTheDevice()
        {
            var hardware = ReadyHardware();
            // The index and value arrays are parallel: motor 0 goes to 10.0 and motor 1 to 20.0.
            Assert.True(hardware.SetPosition(new[] { 0, 1 }, new[] { 10.0, 20.0 }, true));
            Assert.True(hardware.SetSpeed(new[] { 0, 1 }, new[] { 1.5, 2.5 }));
            Assert.NotEqual(0u, hardware.GetSystemType());
            // Lamp 2 is switched on and then off, and each read back is expected to match the
            // state just set.
            Assert.True(hardware.SetLampState(2, true));
            Assert.True(hardware.GetLampState(2));
            Assert.True(hardware.SetLampState(2, false));
            Assert.False(hardware.GetLampState(2));
        }

        [Fact]
        public void NullOrUnequalArraysAreRefusedWithoutCallingTheDevice()
        {
            var hardware = ReadyHardware();
            hardware.SubscribeToSensorUpdate(Callback);
            Finished.Clear();

            // A null array, or arrays of different lengths (two indices with one value), must
            // return false. Finished staying empty shows that no move reached the device.
            Assert.False(hardware.SetPosition(null, new[] { 1.0 }, true));
            Assert.False(hardware.SetPosition(new[] { 0, 1 }, new[] { 1.0 }, true));
            Assert.False(hardware.SetSpeed(new[] { 0 }, null));
            Assert.False(hardware.SetSpeed(new[] { 0 }, new[] { 1.0, 2.0 }));
            Assert.Empty(Finished);
        }

        [Fact]
        public void MotorsAndMovesFailBeforeInitialisation()
        {
            var hardware = new CytaRiaHardware();
            // A folder that does not exist makes InitHardware fail. After that, motors and moves
            // are expected to fail as well.
            Assert.False(hardware.InitHardware(Path.Combine(Folder, "no such folder")));
            Assert.False(hardware.InitMotors());
            Assert.False(hardware.SetPosition(new[] { 0 }, new[] { 1.0 }, true));
        }

        [Fact]
        public void SensorCallbackIsCalledWhenAMoveFinishes()
        {
            var hardware = ReadyHardware();
            hardware.SubscribeToSensorUpdate(Callback);
            Finished.Clear();

            // A single move of motor 1 to 45.0 is expected to call back exactly once, with (1,
            // true).
            Assert.True(hardware.SetPosition(new[] { 1 }, new[] { 45.0 }, true));
            Assert.Equal(new[] { Tuple.Create(1, true) }, Finished);
        }

        [Fact]
        public void ProgramOpensTheHostAndExitsOnEnter()
        {
            // The program runs under mono with its path quoted. Standard input and output are
            // redirected so the test can answer the program's prompt.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "IxdeTix.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Folder
            };
            using (var program = Process.Start(start))
            {
                // An empty line stands for pressing Enter. Output is read to its end before
                // waiting, so the child cannot block on a full output pipe. The program must then
                // exit within 60 seconds with code 0.
                program.StandardInput.WriteLine();
                program.StandardOutput.ReadToEnd();
                Assert.True(program.WaitForExit(60000));
                Assert.Equal(0, program.ExitCode);
            }
        }
    }
}
