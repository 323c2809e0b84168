/*
 * Tests connecting and moving against the wheel program on /tmp/ttyOblaRo, a missing port, and a
 * port at /tmp/ttyOblaRoEcho whose answer is refused. xUnit builds one ConnectedWheel for the
 * class and disposes it after the last test, so those tests share one connected driver and its
 * slot state. Tests that need another port build their own driver with NewWheel.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace ASCOM.OblaRo_Filter_Wheel.Tests
{
    // A driver connected to the wheel's stand-in on /tmp/ttyOblaRo, shared by the tests of a class,
    // since each connect waits 4 s.
    public class ConnectedWheel : IDisposable
    {
        public FilterWheel Wheel;

        public ConnectedWheel()
        {
            Wheel = NewWheel("/tmp/ttyOblaRo");
            Wheel.Connected = true;
        }

        public static FilterWheel NewWheel(string Port)
        {
            Defaults SettingsObject = new Defaults();
            SettingsObject.COM_PORT = Port;
            // The whole settings file is replaced, so only the port differs from Defaults; it is
            // written before the driver is constructed because the driver reads it then.
            Settings.Write(SettingsObject);
            return new FilterWheel();
        }

        public void Dispose()
        {
            Wheel.Connected = false;
        }
    }

    public class SerialTests : IClassFixture<ConnectedWheel>
    {
        private FilterWheel Wheel;

        public SerialTests(ConnectedWheel Fixture)
        {
            Wheel = Fixture.Wheel;
        }

        [Fact]
        public void ConnectsToTheWheelAndDisconnects()
        {
            FilterWheel Other = ConnectedWheel.NewWheel("/tmp/ttyOblaRo");

            Other.Connected = true;
            Assert.True(Other.Connected);
            Other.Connected = false;
            Assert.False(Other.Connected);
        }

        [Fact]
        public void APortThatDoesNotExistLeavesTheDriverDisconnected()
        {
            FilterWheel Other = ConnectedWheel.NewWheel("/tmp/ttyOblaRoMissing");

            Other.Connected = true;
            Assert.False(Other.Connected);
        }

        [Fact]
        public void AControllerThatAnswersAnotherVersionIsRefusedAndItsPortClosed()
        {
            FilterWheel Other = ConnectedWheel.NewWheel("/tmp/ttyOblaRoEcho");
            // Counts the process's open file descriptors on Linux; the same count after the failed
            // connect shows that the refused port was closed.
            int OpenFiles = Directory.GetFileSystemEntries("/proc/self/fd").Length;

            Assert.Throws<IOException>(() => Other.Connected = true);
            Assert.False(Other.Connected);
            Assert.Equal(OpenFiles, Directory.GetFileSystemEntries("/proc/self/fd").Length);
        }

        [Fact]
        public void MovesToASlotRotatesAndZeroes()
        {
            // Positions 0 to 3 read back as slots 1 to 4: from slot 4 the firmware's Slot % 4 + 1
            // gives 1, read as 0, and from slot 1, (1 + 2) % 4 + 1 gives 4, read as 3.
            Wheel.Position = 3;
            Assert.Equal(3, Wheel.Position);
            Wheel.Position = 100; // CW from slot 4 to slot 1
            Assert.Equal(0, Wheel.Position);
            Wheel.Position = 99; // CCW from slot 1 to slot 4
            Assert.Equal(3, Wheel.Position);
            Wheel.Position = 101;
            Assert.Equal(0, Wheel.Position);
        }

        [Fact]
        public void PositionsOutsideTheSlotsAndCommandsMoveNothing()
        {
            // 4 is one past the last position, and 98 and 102 lie just outside the 99 to 101 used
            // above; none of them may change the slot left at 1.
            Wheel.Position = 1;
            Wheel.Position = 4;
            Wheel.Position = 98;
            Wheel.Position = 102;
            Assert.Equal(1, Wheel.Position);
        }

        [Fact]
        public void Position999SendsASetPointAndReadsTheTemperatureInTenths()
        {
            // The first 999 makes the next written Position a set-point in tenths of a degree
            // (-153 for -15.3), and the 999 after it makes the next read return the temperature.
            Wheel.Position = 999;
            Wheel.Position = -153;
            Wheel.Position = 999;
            Assert.Equal(-153, Wheel.Position);

            // Above 30.0 degrees the set-point is clamped; the next read is the filter again.
            Wheel.Position = 999;
            // 450 asks for 45.0, which is clamped to 30.0 and read back as 300.
            Wheel.Position = 450;
            Wheel.Position = 999;
            Assert.Equal(300, Wheel.Position);
            Assert.InRange(Wheel.Position, -1, 3);

            // A culture with a decimal comma changes neither the set-point sent nor the reading.
            CultureInfo Culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Wheel.Position = 999;
                Wheel.Position = -153;
                Wheel.Position = 999;
                Assert.Equal(-153, Wheel.Position);
            }
            finally
            {
                // Restored in finally so that a failed assertion does not leave the de-DE culture
                // on the thread for later tests.
                Thread.CurrentThread.CurrentCulture = Culture;
            }
        }
    }
}
