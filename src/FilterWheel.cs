/*
 * Implements an ASCOM filter wheel driver that talks to a four-slot wheel over a serial line,
 * using short text commands that end in a carriage return. The constructor loads the port name,
 * filter names, focus offsets and set-point from an XML settings file. Connected opens the port
 * through Connect and checks the wheel's version reply before marking the driver connected. Filter
 * moves, position queries, temperature reads and set-points all go through SendCommand, which
 * retries writes on timeout and can read one reply line. Position also carries the cooling
 * set-point: writing 999 arms TemperatureOperation, so the next Position read or write goes to
 * Temperature instead of the wheel.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using ASCOM;
using ASCOM.Interface;
using ASCOM.Helper;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Threading;

namespace ASCOM.OblaRo_Filter_Wheel
{
    //
    // Your driver's DeviceID is ASCOM.OblaRo_Filter_Wheel.FilterWheel
    //
    // The Guid attribute sets the CLSID for ASCOM.OblaRo_Filter_Wheel.FilterWheel
    // The ClassInterface/None addribute prevents an empty interface called
    // _FilterWheel from being created and used as the [default] interface
    //
    [Guid("5c5dc7c3-d5a7-402b-9af4-869803e50e3f")]
    [ClassInterface(ClassInterfaceType.None)]

    public class FilterWheel : IFilterWheel
    {
        /// <summary>
        /// Filled by the constructor from the settings. COM_PORT names the port Connect opens, and
        /// the names and offsets below are handed out by Names and FocusOffsets in slot order.
        /// </summary>
        public string COM_PORT = "";
        public string F1Name = "None";
        public string F2Name = "None";
        public string F3Name = "None";
        public string F4Name = "None";

        public int F1Offset = 0;
        public int F2Offset = 0;
        public int F3Offset = 0;
        public int F4Offset = 0;

        public decimal setPoint = 30;

        /// <summary>
        /// Null until Connect succeeds. It is set back to null whenever a failed connect attempt or
        /// a disconnect releases it, and SendCommand expects it to be open.
        /// </summary>
        private SerialPort port;

        /// <summary>
        /// Set by writing 999 to Position and cleared by the next Position read or write, which is
        /// then sent to Temperature instead of the wheel.
        /// </summary>
        private bool TemperatureOperation; // true if operating the temperature system
        private bool ConnectedStatus; // false = disconnected, true = connected

        // Constructor - Must be public for COM registration!

        public FilterWheel()
        {
            // Starting from the built-in defaults gives every field a value even without a
            // settings file. The relative file name is looked up in the current working directory.
            Defaults SettingsObject = new Defaults();
            XmlSerializer serializer = new XmlSerializer(typeof(Defaults));

            // Only a missing file is tolerated here; any other read or XML error propagates out of
            // the constructor.
            try
            {
                using (TextReader reader = new StreamReader("OblaRo_Filter_Wheel_Settings.xml"))
                {
                    SettingsObject = (Defaults)serializer.Deserialize(reader);
                }
            }
            catch (FileNotFoundException)
            {
            }

            COM_PORT = SettingsObject.COM_PORT;
            F1Name = SettingsObject.F1Name;
            F2Name = SettingsObject.F2Name;
            F3Name = SettingsObject.F3Name;
            F4Name = SettingsObject.F4Name;

            F1Offset = SettingsObject.F1Offset;
            F2Offset = SettingsObject.F2Offset;
            F3Offset = SettingsObject.F3Offset;
            F4Offset = SettingsObject.F4Offset;

            setPoint = SettingsObject.setPoint;
        }

        // This method sends a command through to the CFW
        public string SendCommand(string Command, bool Responding)
        {
            // Allows up to three write attempts. Each write timeout uses one attempt, and a third
            // timeout in a row raises TimeoutException to the caller.
            int AttemptsLeft = 3;
            bool Timeout;
            String Response = "";

            do
            {
                Timeout = false;

                // Stale bytes in both buffers are dropped before every attempt, so the line read
                // below belongs to this command.
                port.DiscardOutBuffer();
                port.DiscardInBuffer();

                try
                {
                    port.Write(Command); // Send command
                }
                catch (TimeoutException)
                {
                    Timeout = true;
                    AttemptsLeft--;
                }

                if (Timeout)
                    if (AttemptsLeft <= 0)
                        throw new TimeoutException();

            } while (Timeout);

            // ReadLine waits up to the one-second ReadTimeout for a line ending in the carriage
            // return set by Connect and returns the text without it. A read timeout is not retried
            // and goes straight to the caller.
            if (Responding)
                Response = port.ReadLine(); // Returns the appropriate response from the CFW

            // The result is an empty string when no reply was requested.
            return Response;
        }

        public bool Connect()
        {
            // Opens COM_PORT at 9600 baud, 8 data bits, no parity and one stop bit. It returns
            // false only when the open raises IOException; other exception types propagate.
            bool ConnectAttempt;

            try
            {
                port = null;

                port = new SerialPort(COM_PORT, 9600, Parity.None, 8, StopBits.One);

                // These one-second limits bound each write attempt in SendCommand and each reply
                // read.
                port.ReadTimeout = 1000;
                port.WriteTimeout = 1000;
                // Replies end in a carriage return, matching the \r that every command carries.
                port.NewLine = "\r";
                port.RtsEnable = true;
                port.DtrEnable = true;

                port.Handshake = Handshake.None;

                port.Open();

                // Fixed four-second pause after opening. The Connected setter sends the version
                // query as soon as this returns.
                Thread.Sleep(4000);

                ConnectAttempt = true;
            }
            catch (IOException)
            {
                // The port is released so that a later attempt starts with a fresh object.
                if (port.IsOpen)
                    port.Close();
                port.Dispose();
                port = null;
                ConnectAttempt = false;
            }

            return ConnectAttempt;
        }

        /// <summary>
        /// ASCOM profile key and display name used by RegUnregASCOM.
        /// </summary>
        private static string s_csDriverID = "ASCOM.OblaRo_Filter_Wheel.FilterWheel";
        private static string s_csDriverDescription = "OblaRo Filter Wheel ASCOM Driver";

        #region ASCOM Registration

        /// <summary>
        /// Adds or removes the driver's entry under the FilterWheel device type in the ASCOM
        /// profile, then releases the profile COM object. Any error during that release is ignored.
        /// </summary>
        private static void RegUnregASCOM(bool bRegister)
        {
            Profile P = new Profile();
            P.DeviceTypeV = "FilterWheel";

            if (bRegister)
            {
                P.Register(s_csDriverID, s_csDriverDescription);
            }
            else
            {
                P.Unregister(s_csDriverID);
            }

            try
            {
                Marshal.ReleaseComObject(P);
            }
            catch (System.Exception)
            {
            }

            P = null;
        }

        /// <summary>
        /// COM registration runs these methods when the assembly is registered or unregistered, so
        /// the ASCOM profile entry follows the COM registration.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterASCOM(Type t)
        {
            RegUnregASCOM(true);
        }

        [ComUnregisterFunction]
        public static void UnregisterASCOM(Type t)
        {
            RegUnregASCOM(false);
        }

        #endregion

        #region IFilterWheel Members

        public bool Connected
        {
            get { return ConnectedStatus; }
            set
            {
                // ConnectionAttempts starts at 2 and the loop runs while it is zero or more. A
                // wheel that keeps timing out on the version query therefore gets three connect
                // attempts, each with its four-second wait. After the third, the setter returns
                // with ConnectedStatus still false and no exception.
                short ConnectionAttempts = 2;

                // If we're trying to connect and we don't think we're connected
                if ((value == true) && (ConnectedStatus == false))
                {
                    do
                    {
                        // If Connect returns false because the port could not be opened, the loop
                        // ends at once and the driver stays disconnected without an error.
                        if (Connect())
                        {

                            try
                            {
                                // Only the exact version string sets ConnectedStatus. Any other
                                // reply is raised as IOException, which the handler below catches
                                // to release the port and rethrow.
                                string VResponse = SendCommand("V?\r", true);

                                // If we haven't thrown a timeoutexception, and we're receiving the correct
                                // response from the CFW, the serial port is connected.

                                if (VResponse == "OblaRo Filter Wheel & Camera Body V1.1")
                                    ConnectedStatus = true;
                                else
                                    throw new IOException();
                            }
                            catch (TimeoutException)
                            {
                                // Timeout so keep trying to connect to port

                                if (port.IsOpen)
                                    port.Close();
                                port.Dispose();
                                port = null;

                                // continue jumps to the loop condition, so each timeout counts
                                // toward the attempt limit.
                                ConnectionAttempts--;
                                continue;
                            }
                            catch (IOException)
                            {
                                // Not the wheel, or the port failed: the port is released before the
                                // error reaches the caller.
                                if (port.IsOpen)
                                    port.Close();
                                port.Dispose();
                                port = null;
                                throw;
                            }
                            // On success the loop ends with the port open and kept for later
                            // commands.
                            break;
                        }
                        else
                        {
                            break;
                        }
                    } while (ConnectionAttempts >= 0);
                }
                // If we're trying to disconnect, and we think we're connected
                if ((value == false) && (ConnectedStatus == true))
                {
                    try
                    {
                        // The port is released only if it reports open. ConnectedStatus is cleared
                        // unless Close or Dispose raises IOException, in which case it stays true.
                        if (port.IsOpen)
                        {
                            port.Close();

                            port.Dispose();
                            port = null;
                        }

                        ConnectedStatus = false;
                    }
                    catch (System.IO.IOException)
                    {
                        // If we're disconnecting, not connecting
                        // Test safe. Some functions result in an
                        // IOException if port is closed.

                        if (port.IsOpen)
                            ConnectedStatus = true; // If we're connected to the serialport, we're connected!
                    }
                }
                return;
            }
        }

        public int Temperature
        {
            get
            {
                // The value 30 is kept, and returned as 300, whenever the reply lacks the expected
                // prefix or its number cannot be parsed.
                double TFromController = 30;
                String Reply = SendCommand("T?\r", true);

                if (Reply.Substring(0, 17) == "CCD Temperature: ")
                {
                    Reply = Reply.Remove(0, 17);
                    // The 17-character prefix and the last seven characters are removed to leave
                    // only the number. For example, the prefix, then "-12.5", then seven trailing
                    // characters yields -12.5.
                    Reply = Reply.Substring(0, (Reply.Length - 7));

                    try
                    {
                        TFromController = Convert.ToDouble(Reply, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                        TFromController = 30;
                    }
                    catch (OverflowException)
                    {
                        TFromController = 30;
                    }
                }

                // Scaled by ten so that one decimal place survives as an integer; Convert rounds,
                // so 21.3 becomes 213.
                return Convert.ToInt16(TFromController * 10);
            }

            set
            {
                // The value is in tenths, matching the getter, so 215 becomes 21.5; it is then
                // clamped to the range -99.9 to 30.
                double SendTemp = value / 10.0;
                String Reply;
                String TemperatureString;

                if (SendTemp > 30)
                    SendTemp = 30;
                if (SendTemp < -99.9)
                    SendTemp = -99.9;

                if (SendTemp < 0)
                    SendTemp = -SendTemp;

                // The magnitude is formatted with one decimal and zero-padded to five characters,
                // and the sign comes from the original value. For example, -55 gives 5.5, then
                // 005.5, then T-005.5, while 300 gives T+030.0.
                TemperatureString = SendTemp.ToString("F1", CultureInfo.InvariantCulture);
                TemperatureString = TemperatureString.PadLeft(5, '0');

                if (value < 0)
                    TemperatureString = "T-" + TemperatureString;

                if (value >= 0)
                    TemperatureString = "T+" + TemperatureString;

                Reply = SendCommand(TemperatureString + "\r", true);

                // Any reply that does not start with the set-point acknowledgement is reported as
                // IOException.
                if (Reply.Substring(0, 26) != "CCD Temperature set-point ")
                {
                    throw new IOException();
                }
            }
        }

        public short Position
        {
            get
            {
                // A read right after Position was set to 999 returns Temperature in tenths, then
                // later reads go back to filter queries.
                if (TemperatureOperation == true)
                {
                    TemperatureOperation = false;
                    return Convert.ToInt16(Temperature);
                }
                else
                {
                    TemperatureOperation = false;
                }

                short FilterPosition = 0;
                String Reply = SendCommand("F?\r", true);

                // Replies are mapped from the wheel's 1-based slots to 0-based positions, and
                // "Filter: ?" becomes -1. Any other nine-character reply, or a reply of another
                // length, raises IOException.
                if (Reply.Length == 9) // that's a reply format we're expecting
                {
                    FilterPosition = -2; // an error
                    if (Reply.Equals("Filter: 1", StringComparison.Ordinal))
                        FilterPosition = 0;
                    if (Reply.Equals("Filter: 2", StringComparison.Ordinal))
                        FilterPosition = 1;
                    if (Reply.Equals("Filter: 3", StringComparison.Ordinal))
                        FilterPosition = 2;
                    if (Reply.Equals("Filter: 4", StringComparison.Ordinal))
                        FilterPosition = 3;
                    if (Reply.Equals("Filter: ?", StringComparison.Ordinal))
                        FilterPosition = -1;

                    if (FilterPosition == -2)
                    {
                        throw new IOException("Bad reply:\n" + Reply);
                    }
                    else
                        return FilterPosition;
                }
                else
                {
                    throw new IOException("Bad reply:\n" + Reply);
                }
            }
            set
            {
                // When armed by an earlier 999, this write is a set-point in tenths rather than a
                // slot number.
                if (TemperatureOperation == true)
                {
                    Temperature = value;
                    TemperatureOperation = false;
                    return;
                }

                // 999 is a flag, not a slot: it arms the next Position access for temperature and
                // sends nothing to the wheel.
                if (value == 999)
                {
                    TemperatureOperation = true;
                    return;
                }
                else
                {
                    TemperatureOperation = false;
                }

                String command = "";
                if (value == 0) // filter position 1
                    command = "F1\r";
                if (value == 1) // filter position 2
                    command = "F2\r";
                if (value == 2)
                    command = "F3\r";
                if (value == 3)
                    command = "F4\r";

                if (value == 99) // RotateCCW
                    command = "F-\r";
                if (value == 100) // RotateCW
                    command = "F+\r";
                if (value == 101) // Zero filters
                    command = "FZ\r";

                // Values outside 0 to 3 and 99 to 101 are ignored and send no command. For valid
                // values the wheel's reply is read but not checked.
                if (((value >= 0) && (value <= 3)) || ((value >= 99) && (value <= 101)))
                {
                    SendCommand(command, true);
                }

                return;
            }
        }

        public int[] FocusOffsets
        {
            get
            {
                // A fresh array is built on each call, indexed by 0-based slot.
                int[] FocusOffs = new int[4];

                FocusOffs[0] = F1Offset; // filter position 1
                FocusOffs[1] = F2Offset; // filter position 2
                FocusOffs[2] = F3Offset; // filter position 3
                FocusOffs[3] = F4Offset; // filter position 4

                return FocusOffs;
            }
        }

        public string[] Names
        {
            get
            {
                string[] names = new string[4];

                names[0] = F1Name;
                names[1] = F2Name;
                names[2] = F3Name;
                names[3] = F4Name;

                return names;
            }
        }
        public void SetupDialog()
        {
            // Shows the setup form modally and disposes of it when it closes; this object reads
            // none of its values afterwards.
            using (SetupDialogForm F = new SetupDialogForm())
            {
                F.ShowDialog();
            }
        }
        #endregion
    }
}
