/*
 * Tests INDI handling around the devices rather than the features of one device. It covers
 * answering getProperties for every device or a named one, defining and deleting properties on
 * connect and disconnect, polling only while connected, answering a failed command with Alert, the
 * enableBLOB modes, reading sexagesimal numbers, and exiting when input ends. All but the last
 * test speak through a Session; the last runs Focuser.exe under mono directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace INDI.Tests
{
    public class DeviceWrapperTests
    {
        const string FOCUSER = "ASCOM Simulator Focuser";
        const string WHEEL = "ASCOM Simulator FilterWheel";

        [Fact]
        public void GetPropertiesListsEveryDeviceOrTheOneNamed()
        {
            using (Session session = new Session("ASCOM.Simulator.Focuser", "ASCOM.Simulator.FilterWheel"))
            {
                // With no device named, each served device answers. The focuser's CONNECTION
                // starts with DISCONNECT On, and DRIVER_INTERFACE is 8 for the focuser and 16 for
                // the filter wheel.
                session.Send("<getProperties version='1.7'/>\n");
                session.Expect("<defSwitchVector device='" + FOCUSER + "' name='CONNECTION'", "<defSwitch name='DISCONNECT' label='Disconnect'>On<");
                session.Expect("<defTextVector device='" + FOCUSER + "' name='DRIVER_INFO'", "<defText name='DRIVER_INTERFACE' label='Interface'>8<");
                session.Expect("<defSwitchVector device='" + WHEEL + "' name='CONNECTION'");
                session.Expect("<defTextVector device='" + WHEEL + "' name='DRIVER_INFO'", "'Interface'>16<");

                // Naming a device and a property gets that one definition, and Absent checks that
                // no other def line follows within 0.3 s.
                session.Send("<getProperties version='1.7' device='" + WHEEL + "' name='DRIVER_INFO'/>\n");
                session.Expect("<defTextVector device='" + WHEEL + "' name='DRIVER_INFO'");
                session.Absent(0.3, "<def");
                // An unknown device with a known property name still gets both devices' CONNECTION
                // and nothing else.
                session.Send("<getProperties version='1.7' device='Unknown' name='CONNECTION'/>\n");
                session.Expect("<defSwitchVector device='" + FOCUSER + "' name='CONNECTION'");
                session.Expect("<defSwitchVector device='" + WHEEL + "' name='CONNECTION'");
                session.Absent(0.3, "<def");
            }
        }

        [Fact]
        public void ConnectDefinesTheDevicePropertiesAndDisconnectDeletesThem()
        {
            // ASCOM.Missing.Focuser is not among the drivers the Profile stub lists, so connecting
            // it is answered with Alert, the reason, and CONNECT left Off.
            using (Session session = new Session("ASCOM.Simulator.Focuser", "ASCOM.Missing.Focuser"))
            {
                session.Connect(FOCUSER);
                // Once connected, getProperties also lists the motion, position and abort
                // properties, with the absolute position at 5000.
                session.Send("<getProperties version='1.7' device='" + FOCUSER + "'/>\n");
                session.Expect("name='CONNECTION' label='Connection' group='Main Control' state='Ok'", "'Connect'>On<");
                session.Expect("name='FOCUS_MOTION'");
                session.Expect("name='REL_FOCUS_POSITION'");
                session.Expect("name='ABS_FOCUS_POSITION'", ">5000<");
                session.Expect("name='FOCUS_ABORT_MOTION'");

                // Disconnecting deletes the device properties and reports CONNECTION Ok with
                // DISCONNECT On.
                session.New("Switch", FOCUSER, "CONNECTION", "DISCONNECT", "On");
                session.Expect("<delProperty device='" + FOCUSER + "' name='FOCUS_MOTION'");
                session.Expect("<delProperty device='" + FOCUSER + "' name='FOCUS_ABORT_MOTION'");
                session.Expect("<setSwitchVector device='" + FOCUSER + "' name='CONNECTION' state='Ok'", "'DISCONNECT'>On<");

                session.New("Switch", "ASCOM Missing Focuser", "CONNECTION", "CONNECT", "On");
                session.Expect("name='CONNECTION' state='Alert'", "message='No Focuser driver is registered as ASCOM.Missing.Focuser'", "'CONNECT'>Off<");
            }
        }

        [Fact]
        public void PollingReportsOnlyWhileConnected()
        {
            using (Session session = new Session("ASCOM.Simulator.Focuser"))
            {
                // Nothing is polled before connecting, so 1.5 s passes without a set line.
                session.Absent(1.5, "<set");
                session.Connect(FOCUSER);
                session.Expect("<setNumberVector device='" + FOCUSER + "' name='ABS_FOCUS_POSITION' state='Ok'", ">5000<");
                session.New("Number", FOCUSER, "ABS_FOCUS_POSITION", "FOCUS_ABSOLUTE_POSITION", "0");
                // A move from 5000 to 0 is reported Busy twice, showing that polling repeats
                // during the move. After disconnecting, no set line comes for another 1.5 s.
                session.Expect("name='ABS_FOCUS_POSITION' state='Busy'");
                session.Expect("name='ABS_FOCUS_POSITION' state='Busy'");
                session.New("Switch", FOCUSER, "CONNECTION", "DISCONNECT", "On");
                session.Expect("name='CONNECTION' state='Ok'", "'DISCONNECT'>On<");
                session.Absent(1.5, "<set");
            }
        }

        [Fact]
        public void AFailingCommandAnswersAlertAndTheChannelServesOn()
        {
            using (Session session = new Session("ASCOM.Simulator.Focuser"))
            {
                // A relative move before connecting answers Alert on that vector, with a message
                // that begins as .NET's NullReferenceException message does.
                session.New("Number", FOCUSER, "REL_FOCUS_POSITION", "FOCUS_RELATIVE_POSITION", "200");
                session.Expect("<setNumberVector device='" + FOCUSER + "' name='REL_FOCUS_POSITION' state='Alert'", "message='Object reference not set");
                session.Connect(FOCUSER);
                // An unknown element name gets Alert with a message and leaves the position at
                // 5000, and the correct request after it is still served.
                session.New("Number", FOCUSER, "ABS_FOCUS_POSITION", "WRONG", "200");
                session.Expect("name='ABS_FOCUS_POSITION' state='Alert'", "message='", "'FOCUS_ABSOLUTE_POSITION'>5000<");
                session.New("Number", FOCUSER, "ABS_FOCUS_POSITION", "FOCUS_ABSOLUTE_POSITION", "5100");
                session.Expect("name='ABS_FOCUS_POSITION' state='Ok'", ">5100<");
            }
        }

        [Fact]
        public void EnableBlobNeverHoldsImagesBackAndAlsoSendsThemAgain()
        {
            const string CAMERA = "ASCOM Simulator Camera";
            using (Session session = new Session("ASCOM.Simulator.Camera"))
            {
                session.Connect(CAMERA);
                // With Never, the exposure completes but no BLOB line comes within 0.3 s.
                session.Send("<enableBLOB device='" + CAMERA + "'>Never</enableBLOB>\n");
                session.New("Number", CAMERA, "CCD_EXPOSURE", "CCD_EXPOSURE_VALUE", "0.1");
                session.Expect("name='CCD_EXPOSURE' state='Ok'", "message='Exposure done'");
                session.Absent(0.3, "<setBLOBVector");

                // Also, for CCD1, turns the images back on, so the next exposure's BLOB is sent.
                session.Send("<enableBLOB device='" + CAMERA + "' name='CCD1'>Also</enableBLOB>\n");
                session.New("Number", CAMERA, "CCD_EXPOSURE", "CCD_EXPOSURE_VALUE", "0.1");
                session.Expect("message='Exposure done'");
                session.Expect("<setBLOBVector device='" + CAMERA + "' name='CCD1' state='Ok'", "<oneBLOB name='CCD1' size='");
            }
        }

        [Fact]
        public void CoordinatesAreReadAsDecimalOrSexagesimal()
        {
            const string DOME = "ASCOM Simulator Dome";
            using (Session session = new Session("ASCOM.Simulator.Dome"))
            {
                session.Connect(DOME);
                // SYNC mode and an open shutter make the requested coordinates come back as they
                // were read.
                session.New("Switch", DOME, "ON_COORD_SET", "SYNC", "On");
                session.New("Switch", DOME, "DOME_SHUTTER", "OPEN", "On");
                session.Expect("message='Opened'");
                // -5:30:00 reads as -(5 + 30/60) = -5.5, the sign applying to the whole value. "12
                // 45 36" gives 12 + 45/60 + 36/3600 = 12.76, and plain 100.25 passes through.
                session.New("Number", DOME, "HORIZONTAL_COORD", "ALT", "0", "AZ", "-5:30:00");
                session.Expect("name='HORIZONTAL_COORD'", "'AZ'>-5.5<");
                session.New("Number", DOME, "HORIZONTAL_COORD", "ALT", "0", "AZ", "12 45 36");
                session.Expect("name='HORIZONTAL_COORD'", "'AZ'>12.76<");
                session.New("Number", DOME, "HORIZONTAL_COORD", "ALT", "0", "AZ", "100.25");
                session.Expect("name='HORIZONTAL_COORD'", "'AZ'>100.25<");
            }
        }

        [Fact]
        public void TheProgramExitsWhenItsInputEnds()
        {
            // Runs Focuser.exe from the test output folder under mono, with standard input and
            // output piped.
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Focuser.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + program + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                process.StandardInput.WriteLine("<getProperties version='1.7'/>");
                process.StandardInput.WriteLine("<newSwitchVector device='" + FOCUSER + "' name='CONNECTION'><oneSwitch name='CONNECT'>On</oneSwitch></newSwitchVector>");
                // Closing input must end the program. ReadToEnd returns once the program's output
                // closes, and the output must still hold the answer to the connect sent before the
                // close.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(10000));
                Assert.Contains("<setSwitchVector device='" + FOCUSER + "' name='CONNECTION' state='Ok'", output);
            }
        }
    }
}
