/*
 * Checks registration in the current user's registry and the names and offsets that a driver
 * reports with no settings file. Also checks that the setup dialog saves edited fields on OK and
 * writes nothing on Cancel. The dialog tests fill in and press the real form from an
 * Application.Idle handler, which runs once the dialog is shown and waiting for input.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ASCOM.OblaRo_Filter_Wheel.Tests
{
    public class DriverTests
    {
        [Fact]
        public void RegisterAddsTheDriverToTheProfileAndUnregisterRemovesIt()
        {
            // The key is built from the device type "FilterWheel" and a driver ID equal to the
            // class's full name.
            string Key = @"SOFTWARE\ASCOM\FilterWheel Drivers\ASCOM.OblaRo_Filter_Wheel.FilterWheel";

            FilterWheel.RegisterASCOM(typeof(FilterWheel));
            using (RegistryKey Entry = Registry.CurrentUser.OpenSubKey(Key))
            {
                Assert.Equal("OblaRo Filter Wheel ASCOM Driver", Entry.GetValue(""));
            }

            FilterWheel.UnregisterASCOM(typeof(FilterWheel));
            // OpenSubKey returns null for a key that no longer exists.
            Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
        }

        [Fact]
        public void WithoutASettingsFileANewDriverReportsTheDefaults()
        {
            // File.Delete does nothing when the file is already absent, so the test starts without
            // a settings file either way.
            File.Delete(Settings.File);
            FilterWheel Wheel = new FilterWheel();

            Assert.Equal(new[] { "None", "None", "None", "None" }, Wheel.Names);
            Assert.Equal(new[] { 0, 0, 0, 0 }, Wheel.FocusOffsets);
        }

        // Shows the setup dialog through the driver, and lets Edit fill its inputs and press a button.
        private static void RunSetupDialog(Action<Form> Edit)
        {
            // Declared before it is assigned so that the handler can remove itself; Idle fires
            // again whenever the queue empties, and Edit must run only once.
            EventHandler OnIdle = null;
            OnIdle = delegate
            {
                Application.Idle -= OnIdle;
                Edit(Application.OpenForms[0]);
            };
            Application.Idle += OnIdle;
            new FilterWheel().SetupDialog();
        }

        private static void SetInput(Form Dialog, string FieldName, object Value)
        {
            // The search includes child controls because the inputs sit inside the form's table; a
            // name that matches nothing throws on [0].
            Control Input = Dialog.Controls.Find(FieldName, true)[0];
            if (Input is NumericUpDown)
                ((NumericUpDown)Input).Value = Convert.ToDecimal(Value);
            else
                Input.Text = (string)Value;
        }

        [Fact]
        public void SetupDialogKeepsWhatItOpensWithAndSavesWhatIsEditedOnOK()
        {
            // The port, set-point and fan speed are not edited below, so their expected values
            // check that OK carries unedited inputs through unchanged.
            Defaults Saved = new Defaults();
            Saved.COM_PORT = "/tmp/ttyTest";
            Saved.setPoint = -12.5m;
            Saved.fanSpeed = 75;
            Settings.Write(Saved);

            RunSetupDialog(Dialog =>
            {
                SetInput(Dialog, "F1Name", "Red");
                SetInput(Dialog, "F4Name", "Luminance");
                SetInput(Dialog, "F2Offset", 15);
                SetInput(Dialog, "F3Offset", -40);
                ((Button)Dialog.AcceptButton).PerformClick();
            });

            FilterWheel Wheel = new FilterWheel();
            Assert.Equal(new[] { "Red", "None", "None", "Luminance" }, Wheel.Names);
            Assert.Equal(new[] { 0, 15, -40, 0 }, Wheel.FocusOffsets);
            Assert.Equal("/tmp/ttyTest", Wheel.COM_PORT);
            Assert.Equal(-12.5m, Wheel.setPoint);
            Assert.Equal(75, Settings.Read().fanSpeed);
        }

        [Fact]
        public void SetupDialogWritesNothingOnCancel()
        {
            File.Delete(Settings.File);

            RunSetupDialog(Dialog =>
            {
                SetInput(Dialog, "F1Name", "Red");
                ((Button)Dialog.CancelButton).PerformClick();
            });

            Assert.False(File.Exists(Settings.File));
        }
    }
}
