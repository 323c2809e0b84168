using System;
using ASCOM.Interface;

namespace ASCOM.OblaRo_Filter_Wheel
{
    //
    // Does what an ASCOM client does with the driver: runs each argument in order against one
    // driver and prints each result on a line. An exception from the driver is printed as its
    // message and ends the run with exit code 1.
    //
    public class Example
    {
        public static int Main(string[] args)
        {
            IFilterWheel Wheel = new FilterWheel();

            try
            {
                foreach (string Argument in args)
                {
                    if (Argument == "register")
                        FilterWheel.RegisterASCOM(typeof(FilterWheel));
                    else if (Argument == "unregister")
                        FilterWheel.UnregisterASCOM(typeof(FilterWheel));
                    else if (Argument == "setup")
                        Wheel.SetupDialog();
                    else if (Argument == "connect" || Argument == "disconnect")
                    {
                        Wheel.Connected = (Argument == "connect");
                        Console.WriteLine(Wheel.Connected);
                    }
                    else if (Argument == "names")
                        Console.WriteLine(string.Join(", ", Wheel.Names));
                    else if (Argument == "offsets")
                        Console.WriteLine(string.Join(", ", Wheel.FocusOffsets));
                    else if (Argument == "position")
                        Console.WriteLine(Wheel.Position);
                    else if (Argument.StartsWith("position="))
                        Wheel.Position = short.Parse(Argument.Substring(9));
                    else
                        throw new ArgumentException("Unknown argument: " + Argument);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }

            return 0;
        }
    }
}
