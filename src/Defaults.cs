/*
 * Default driver settings, and the XML shape the filter wheel reads when it is constructed; these
 * initial values are used when no settings file exists.
 */
namespace ASCOM.OblaRo_Filter_Wheel
{
    public class Defaults
    {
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
        public int fanSpeed = 60;
    }
}
