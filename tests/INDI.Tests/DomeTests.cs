/*
 * Tests the simulated dome over INDI: coordinate requests with the shutter closed, with it open
 * and in SYNC mode, and the Busy-then-Ok reports of shutter and park motion.
 */
using Xunit;

namespace INDI.Tests
{
    public class DomeTests
    {
        const string DOME = "ASCOM Simulator Dome";

        [Fact]
        public void SlewAndSyncAreReportedWhileTheShutterIsOpen()
        {
            using (Session session = new Session("ASCOM.Simulator.Dome"))
            {
                session.Connect(DOME);
                session.New("Number", DOME, "HORIZONTAL_COORD", "ALT", "30", "AZ", "60");
                // With the shutter closed, the request is answered Ok but ALT and AZ stay 0.
                session.Expect("name='HORIZONTAL_COORD' state='Ok'", "'ALT'>0<", "'AZ'>0<");
                session.New("Switch", DOME, "DOME_SHUTTER", "OPEN", "On");
                // After opening, the earlier request of 30 and 60 is reported.
                session.Expect("name='HORIZONTAL_COORD'", "'ALT'>30<", "'AZ'>60<");
                session.New("Switch", DOME, "ON_COORD_SET", "SYNC", "On");
                session.Expect("name='ON_COORD_SET' state='Ok'", "message='Action set to SYNC'");
                session.New("Number", DOME, "HORIZONTAL_COORD", "ALT", "0", "AZ", "75");
                // In SYNC mode only AZ takes the new 75, while ALT stays 30 though 0 was sent;
                // repeating the same sync is answered again.
                session.Expect("name='HORIZONTAL_COORD' state='Ok'", "message='Synced'", "'ALT'>30<", "'AZ'>75<");
                session.New("Number", DOME, "HORIZONTAL_COORD", "ALT", "0", "AZ", "75");
                session.Expect("name='HORIZONTAL_COORD' state='Ok'", "message='Synced'");
            }
        }

        [Fact]
        public void ShutterOpensAndCloses()
        {
            using (Session session = new Session("ASCOM.Simulator.Dome"))
            {
                session.Connect(DOME);
                session.New("Switch", DOME, "DOME_SHUTTER", "OPEN", "On");
                // Each shutter move reports Busy with its action, then Ok with the matching switch
                // On.
                session.Expect("name='DOME_SHUTTER' state='Busy'", "message='Opening...'");
                session.Expect("name='DOME_SHUTTER' state='Ok'", "message='Opened'", "'OPEN'>On<");
                session.New("Switch", DOME, "DOME_SHUTTER", "CLOSE", "On");
                session.Expect("name='DOME_SHUTTER' state='Busy'", "message='Closing...'");
                session.Expect("name='DOME_SHUTTER' state='Ok'", "message='Closed'", "'CLOSE'>On<");
            }
        }

        [Fact]
        public void ParkIsReportedByThePoll()
        {
            using (Session session = new Session("ASCOM.Simulator.Dome"))
            {
                session.Connect(DOME);
                session.New("Switch", DOME, "DOME_PARK", "PARK", "On");
                // Parking is reported Busy first, then Ok with PARK On once the poll finds it
                // done.
                session.Expect("name='DOME_PARK' state='Busy'", "message='Parking...'");
                session.Expect("name='DOME_PARK' state='Ok'", "message='Parked'", "'PARK'>On<");
            }
        }
    }
}
