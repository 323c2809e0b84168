// Stand-in for the firmware of the OblaRo filter wheel and camera body, which is not here: it reads
// the driver's commands on standard input and answers on standard output, each ending in "\r".
// socat links it to a pseudo-terminal that the driver opens as its COM port.
using System;
using System.Globalization;
using System.Text;

namespace ASCOM.OblaRo_Filter_Wheel
{
    public class Wheel
    {
        public static void Main()
        {
            int Slot = 0; // 1 to 4, or 0 while the slot is not known: from power-up until F1..F4 or FZ
            double SetPoint = 20.0; // the CCD temperature, which follows the last set-point
            StringBuilder Command = new StringBuilder();
            int Character;

            while ((Character = Console.In.Read()) >= 0)
            {
                if (Character != '\r')
                {
                    Command.Append((char)Character);
                    continue;
                }

                string Received = Command.ToString();
                string Reply = null;
                Command.Clear();

                if (Received == "V?")
                    Reply = "OblaRo Filter Wheel & Camera Body V1.1";

                if (Received.Length == 2 && Received[0] == 'F')
                {
                    char Move = Received[1];

                    if (Move >= '1' && Move <= '4')
                        Slot = Move - '0';
                    if (Move == 'Z')
                        Slot = 1;
                    if (Move == '+' && Slot != 0)
                        Slot = Slot % 4 + 1;
                    if (Move == '-' && Slot != 0)
                        Slot = (Slot + 2) % 4 + 1;

                    if ("1234Z+-?".IndexOf(Move) >= 0)
                        Reply = "Filter: " + (Slot == 0 ? "?" : Slot.ToString());
                }

                if (Received == "T?")
                    Reply = "CCD Temperature: " + SetPoint.ToString("F1", CultureInfo.InvariantCulture) + " deg. C";

                if (Received.StartsWith("T+") || Received.StartsWith("T-"))
                {
                    SetPoint = double.Parse(Received.Substring(1), CultureInfo.InvariantCulture);
                    Reply = "CCD Temperature set-point " + SetPoint.ToString("F1", CultureInfo.InvariantCulture) + " deg. C";
                }

                // A command that the firmware does not know gets no answer.
                if (Reply != null)
                {
                    Console.Out.Write(Reply + "\r");
                    Console.Out.Flush();
                }
            }
        }
    }
}
