/*
 * Loads the saved Defaults into a form with one caption-and-input row per field. On OK it builds a
 * fresh Defaults from every input and serializes it back to the same XML file. The constructor
 * keeps each input in a field, and OKButton_Click reads the inputs back from those fields.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ASCOM.OblaRo_Filter_Wheel
{
    //
    // Edits every field of Defaults; OK writes them to the settings file that the driver reads,
    // Cancel writes nothing. Each input is named after the field that it edits.
    //
    public class SetupDialogForm : Form
    {
        private ComboBox PortBox = new ComboBox();
        /// <summary>
        /// Index i holds the inputs of filter i + 1, so NameBoxes[0] edits F1Name and
        /// OffsetBoxes[0] edits F1Offset.
        /// </summary>
        private TextBox[] NameBoxes = new TextBox[4];
        private NumericUpDown[] OffsetBoxes = new NumericUpDown[4];
        private NumericUpDown SetPointBox;
        private NumericUpDown FanSpeedBox;
        private TableLayoutPanel Table = new TableLayoutPanel();

        public SetupDialogForm()
        {
            // Opens with the values of the settings file, or Defaults' values when there is none,
            // as the driver's constructor reads them.
            Defaults SettingsObject = new Defaults();
            XmlSerializer serializer = new XmlSerializer(typeof(Defaults));

            // Only a missing file is tolerated; any other failure, such as a file that is not
            // valid XML for Defaults, propagates out of the constructor.
            try
            {
                // The path is relative, so it resolves against the current working directory, the
                // same place OKButton_Click writes to.
                using (TextReader reader = new StreamReader("OblaRo_Filter_Wheel_Settings.xml"))
                {
                    SettingsObject = (Defaults)serializer.Deserialize(reader);
                }
            }
            catch (FileNotFoundException)
            {
            }

            Text = "OblaRo Filter Wheel Setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // With two columns, controls added in order fill the table left to right and then row
            // by row, so each AddRow call makes one row and the two buttons share the last row.
            Table.ColumnCount = 2;
            Table.AutoSize = true;
            Controls.Add(Table);

            // Ports are offered, but any name can be typed, since a port can be a path.
            PortBox.Items.AddRange(SerialPort.GetPortNames());
            PortBox.Text = SettingsObject.COM_PORT;
            AddRow("COM port", "COM_PORT", PortBox);

            string[] Names = { SettingsObject.F1Name, SettingsObject.F2Name, SettingsObject.F3Name, SettingsObject.F4Name };
            int[] Offsets = { SettingsObject.F1Offset, SettingsObject.F2Offset, SettingsObject.F3Offset, SettingsObject.F4Offset };

            for (int i = 0; i < 4; i++)
            {
                NameBoxes[i] = new TextBox();
                NameBoxes[i].Text = Names[i];
                // For i = 0 this gives the caption "Filter 1 name" and the control name "F1Name",
                // the Defaults field that the box edits.
                AddRow("Filter " + (i + 1) + " name", "F" + (i + 1) + "Name", NameBoxes[i]);
            }

            for (int i = 0; i < 4; i++)
            {
                // Offsets take any int with no decimals, so the int cast in OKButton_Click can
                // neither overflow nor drop a fraction.
                OffsetBoxes[i] = NewNumberBox(int.MinValue, int.MaxValue, 0, Offsets[i]);
                AddRow("Filter " + (i + 1) + " focus offset", "F" + (i + 1) + "Offset", OffsetBoxes[i]);
            }

            // The set-point takes the range that the driver's Temperature clamps to.
            SetPointBox = NewNumberBox(-99.9m, 30.0m, 1, SettingsObject.setPoint);
            AddRow("CCD set-point (deg. C)", "setPoint", SetPointBox);

            FanSpeedBox = NewNumberBox(int.MinValue, int.MaxValue, 0, SettingsObject.fanSpeed);
            AddRow("Fan speed", "fanSpeed", FanSpeedBox);

            Button OKButton = new Button();
            OKButton.Text = "OK";
            OKButton.DialogResult = DialogResult.OK;
            OKButton.Click += new EventHandler(OKButton_Click);

            Button CancelDialogButton = new Button();
            CancelDialogButton.Text = "Cancel";
            CancelDialogButton.DialogResult = DialogResult.Cancel;

            // Enter presses OK and Escape presses Cancel; the tests also reach the buttons through
            // these properties.
            AcceptButton = OKButton;
            CancelButton = CancelDialogButton;
            Table.Controls.Add(OKButton);
            Table.Controls.Add(CancelDialogButton);
        }

        private void AddRow(string Caption, string FieldName, Control Input)
        {
            Label CaptionLabel = new Label();
            CaptionLabel.Text = Caption;
            CaptionLabel.AutoSize = true;
            CaptionLabel.Anchor = AnchorStyles.Left;

            // The field name becomes the control's Name, which Controls.Find searches for.
            Input.Name = FieldName;
            Input.Width = 160;

            Table.Controls.Add(CaptionLabel);
            Table.Controls.Add(Input);
        }

        private static NumericUpDown NewNumberBox(decimal Minimum, decimal Maximum, int DecimalPlaces, decimal Value)
        {
            NumericUpDown Box = new NumericUpDown();

            // Minimum and Maximum are set before Value because NumericUpDown rejects a Value
            // outside its current range, which starts at 0 to 100; a set-point of -12.5 would
            // throw if set first.
            Box.Minimum = Minimum;
            Box.Maximum = Maximum;
            Box.DecimalPlaces = DecimalPlaces;
            // One decimal place, as in the set-point box, steps by 0.1; zero places step by 1.
            Box.Increment = DecimalPlaces == 0 ? 1m : 0.1m;
            Box.Value = Value;

            return Box;
        }

        private void OKButton_Click(object sender, EventArgs e)
        {
            // A new Defaults is filled from every input, so the values the form opened with are
            // kept only through its inputs.
            Defaults SettingsObject = new Defaults();

            SettingsObject.COM_PORT = PortBox.Text;
            SettingsObject.F1Name = NameBoxes[0].Text;
            SettingsObject.F2Name = NameBoxes[1].Text;
            SettingsObject.F3Name = NameBoxes[2].Text;
            SettingsObject.F4Name = NameBoxes[3].Text;

            SettingsObject.F1Offset = (int)OffsetBoxes[0].Value;
            SettingsObject.F2Offset = (int)OffsetBoxes[1].Value;
            SettingsObject.F3Offset = (int)OffsetBoxes[2].Value;
            SettingsObject.F4Offset = (int)OffsetBoxes[3].Value;

            SettingsObject.setPoint = SetPointBox.Value;
            SettingsObject.fanSpeed = (int)FanSpeedBox.Value;

            XmlSerializer serializer = new XmlSerializer(typeof(Defaults));
            TextWriter writer = new StreamWriter("OblaRo_Filter_Wheel_Settings.xml");
            serializer.Serialize(writer, SettingsObject);
            writer.Close();
        }
    }
}
