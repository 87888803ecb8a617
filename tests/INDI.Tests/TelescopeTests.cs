/*
 * Drives the telescope simulator through a Session and checks the replies the driver publishes:
 * goto and sync, manual motion and its rates, park, site longitude against sidereal time, and
 * pulse guiding. Many checks wait for the driver's later reports rather than its first answer.
 * Slews, parks and guide pulses are therefore seen finishing through repeated EQUATORIAL_COORD or
 * TELESCOPE_PARK updates.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace INDI.Tests
{
    public class TelescopeTests
    {
        const string MOUNT = "ASCOM Simulator Telescope";

        /// <summary>
        /// Reads one member's value out of a published line: for "&lt;oneNumber
        /// name='DEC'&gt;0.004&lt;" and "DEC" it returns 0.004. With no match the group is empty
        /// and double.Parse throws.
        /// </summary>
        static double number(string line, string name)
        {
            return double.Parse(Regex.Match(line, "name='" + name + "'[^>]*>([^<]*)<").Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void GoToSlewsAndReportsTheNewCoordinates()
        {
            using (Session session = new Session("ASCOM.Simulator.Telescope"))
            {
                session.Connect(MOUNT);
                session.New("Switch", MOUNT, "ON_COORD_SET", "SLEW", "On");
                session.Expect("name='ON_COORD_SET' state='Ok'", "message='Action set to SLEW'");
                // Sexagesimal input is accepted: 5:30:00 is 5.5 hours and -5:30:00 is -5.5
                // degrees. Progress is reported on EQUATORIAL_COORD rather than on the EOD name
                // that was sent.
                session.New("Number", MOUNT, "EQUATORIAL_EOD_COORD", "RA", "5:30:00", "DEC", "-5:30:00");
                session.Expect("name='EQUATORIAL_COORD' state='Busy'", "message='Slewing...'");
                session.Expect("name='EQUATORIAL_COORD' state='Ok'", "'RA'>5.5<", "'DEC'>-5.5<");
            }
        }

        [Fact]
        public void OnCoordSetPrefersSlewThenTrackThenSync()
        {
            using (Session session = new Session("ASCOM.Simulator.Telescope"))
            {
                session.Connect(MOUNT);
                // With several members On, SLEW wins over TRACK and TRACK over SYNC, whatever
                // their order in the message.
                session.New("Switch", MOUNT, "ON_COORD_SET", "SYNC", "On", "TRACK", "On", "SLEW", "On");
                session.Expect("message='Action set to SLEW'", "'SLEW'>On<");
                session.New("Switch", MOUNT, "ON_COORD_SET", "SYNC", "On", "TRACK", "On");
                session.Expect("message='Action set to TRACK'", "'TRACK'>On<");
                session.New("Switch", MOUNT, "ON_COORD_SET", "SLEW", "Off", "SYNC", "On");
                session.Expect("message='Action set to SYNC'", "'SYNC'>On<");
                // In SYNC mode a coordinate update is answered with Ok and 'Synced'; the repeat
                // below shows the mode stays set.
                session.New("Number", MOUNT, "EQUATORIAL_COORD", "RA", "10", "DEC", "20");
                session.Expect("name='EQUATORIAL_COORD' state='Ok'", "message='Synced'", "'RA'>10<", "'DEC'>20<");
                session.New("Number", MOUNT, "EQUATORIAL_COORD", "RA", "10", "DEC", "20");
                session.Expect("name='EQUATORIAL_COORD' state='Ok'", "message='Synced'");
            }
        }

        [Fact]
        public void ManualMotionMovesAnAxisUntilStoppedOrAborted()
        {
            using (Session session = new Session("ASCOM.Simulator.Telescope"))
            {
                session.Connect(MOUNT);
                session.New("Number", MOUNT, "TELESCOPE_MOTION_RATE", "MOTION_RATE", "10");
                session.Expect("name='TELESCOPE_MOTION_RATE' state='Ok'", ">10<");
                session.New("Switch", MOUNT, "TELESCOPE_MOTION_NS", "MOTION_NORTH", "On");
                session.Expect("name='TELESCOPE_MOTION_NS' state='Ok'", "'MOTION_NORTH'>On<");
                double first = number(session.Expect("name='EQUATORIAL_COORD' state='Busy'"), "DEC");
                double second = number(session.Expect("name='EQUATORIAL_COORD' state='Busy'"), "DEC");
                // A published rate of 10 is 10/60, about 0.167 degrees a second, which this window
                // between two successive Busy reports brackets.
                Assert.InRange(second - first, 0.1, 0.25);
                session.New("Switch", MOUNT, "TELESCOPE_MOTION_NS", "MOTION_NORTH", "Off");
                session.Expect("name='TELESCOPE_MOTION_NS' state='Ok'", "'MOTION_NORTH'>Off<");
                session.Expect("name='EQUATORIAL_COORD' state='Ok'");

                session.New("Switch", MOUNT, "TELESCOPE_MOTION_WE", "MOTION_WEST", "On");
                session.Expect("name='EQUATORIAL_COORD' state='Busy'");
                session.New("Switch", MOUNT, "TELESCOPE_ABORT_MOTION", "ABORT_MOTION", "On");
                session.Expect("name='EQUATORIAL_COORD' state='Ok'");
                session.Expect("name='TELESCOPE_MOTION_WE' state='Ok'", "'MOTION_WEST'>Off<");
                session.Expect("name='TELESCOPE_ABORT_MOTION' state='Ok'", "message='Motion aborted'");
                // No Busy report for 1.2 seconds shows the aborted motion really stopped.
                session.Absent(1.2, "state='Busy'");
            }
        }

        [Fact]
        public void MotionRateTakesTheNearestSupportedRate()
        {
            // The mount offers 0.05 to 0.5 and 1 to 3 degrees a second, published times 60.
            string[,] cases = { { "10", "10" }, { "45", "30" }, { "50", "60" }, { "1", "3" }, { "300", "180" } };
            using (Session session = new Session("ASCOM.Simulator.Telescope"))
            {
                session.Connect(MOUNT);
                // Worked through in degrees a second: 45 is 0.75, in the gap and equally far from
                // 0.5 and 1, and goes down to 30. 50 is 0.83, nearer 1, so 60. 1 is below 0.05, so
                // 3. 300 is above 3, so 180.
                for (int index = 0; index < cases.GetLength(0); index++)
                {
                    session.New("Number", MOUNT, "TELESCOPE_MOTION_RATE", "MOTION_RATE", cases[index, 0]);
                    session.Expect("name='TELESCOPE_MOTION_RATE' state='Ok'", "'MOTION_RATE'>" + cases[index, 1] + "<");
                }
            }
        }

        [Fact]
        public void ParkAndUnparkAreReportedByThePoll()
        {
            using (Session session = new Session("ASCOM.Simulator.Telescope"))
            {
                session.Connect(MOUNT);
                session.New("Switch", MOUNT, "TELESCOPE_PARK", "PARK", "On");
                // The Busy reply comes first; the final Ok with 'Parked' comes later from the
                // driver's polling.
                session.Expect("name='TELESCOPE_PARK' state='Busy'", "message='Parking...'");
                session.Expect("name='TELESCOPE_PARK' state='Ok'", "message='Parked'", "'PARK'>On<");
                session.New("Switch", MOUNT, "TELESCOPE_PARK", "UNPARK", "On");
                session.Expect("name='TELESCOPE_PARK' state='Busy'", "message='Unparking...'");
                session.Expect("name='TELESCOPE_PARK' state='Ok'", "message='Unparked'", "'UNPARK'>On<");
            }
        }

        [Fact]
        public void LongitudeIsPublishedFrom0To360AndStoredFromMinus180To180()
        {
            using (Session session = new Session("ASCOM.Simulator.Telescope"))
            {
                session.Connect(MOUNT);
                session.Send("<getProperties version='1.7' device='" + MOUNT + "' name='TIME_LST'/>\n");
                double before = number(session.Expect("<defNumberVector device='" + MOUNT + "' name='TIME_LST'"), "LST");
                session.New("Number", MOUNT, "GEOGRAPHIC_COORD", "LAT", "-33.5", "LONG", "285", "ELEVATION", "1200");
                session.Expect("name='GEOGRAPHIC_COORD' state='Ok'", "'LAT'>-33.5<", "'LONG'>285<", "'ELEVATION'>1200<");
                // The mount's sidereal time follows the stored longitude, -75 where it was 10.
                session.Send("<getProperties version='1.7' device='" + MOUNT + "' name='TIME_LST'/>\n");
                double after = number(session.Expect("name='TIME_LST'"), "LST");
                // The longitude moved by -85 degrees, so the sidereal time drops by 85/15, about
                // 5.67 hours. The C# remainder keeps its sign, so the double modulo maps it into 0
                // to 24, where the change reads as 18.33 hours, within 0.01 hour (36 seconds).
                Assert.InRange(((after - before) % 24 + 24) % 24, 24 - 85 / 15.0 - 0.01, 24 - 85 / 15.0 + 0.01);
                // A vector holding only LONG is accepted, and only the longitude is checked
                // afterwards.
                session.New("Number", MOUNT, "GEOGRAPHIC_COORD", "LONG", "90");
                session.Expect("name='GEOGRAPHIC_COORD' state='Ok'", "'LONG'>90<");
            }
        }

        [Fact]
        public void SiderealTimeIsDefinedOnConnect()
        {
            using (Session session = new Session("ASCOM.Simulator.Telescope"))
            {
                session.New("Switch", MOUNT, "CONNECTION", "CONNECT", "On");
                // Here the test connects without the helper and expects the read-only TIME_LST
                // definition itself, whose hours must lie in 0 to 24.
                double lst = number(session.Expect("<defNumberVector device='" + MOUNT + "' name='TIME_LST'", "perm='ro'"), "LST");
                Assert.InRange(lst, 0, 24);
            }
        }

        [Fact]
        public void PulseGuidingMovesTheMountForTheGivenMilliseconds()
        {
            using (Session session = new Session("ASCOM.Simulator.Telescope"))
            {
                session.Connect(MOUNT);
                session.New("Number", MOUNT, "TELESCOPE_TIMED_GUIDE_NS", "TIMED_GUIDE_N", "2000", "TIMED_GUIDE_S", "0");
                session.Expect("name='TELESCOPE_TIMED_GUIDE_NS' state='Ok'", "message='Guide pulse sent'");
                // Half the sidereal rate for two seconds: 15.04 arcseconds.
                Assert.InRange(number(session.Expect("name='EQUATORIAL_COORD'", "'DEC'>0.0"), "DEC"), 0.00417, 0.00419);
                session.New("Number", MOUNT, "TELESCOPE_TIMED_GUIDE_WE", "TIMED_GUIDE_W", "0", "TIMED_GUIDE_E", "3600");
                session.Expect("name='TELESCOPE_TIMED_GUIDE_WE' state='Ok'", "message='Guide pulse sent'");
                // East for 3.6 seconds at half the sidereal rate, about 7.52 arcseconds a second,
                // is 27.1 arcseconds. Divided by 15 that is 1.8 seconds of time, about 0.000501
                // hours of RA.
                Assert.InRange(number(session.Expect("name='EQUATORIAL_COORD'", "'RA'>0.0"), "RA"), 0.00050, 0.00051);
            }
        }
    }
}
