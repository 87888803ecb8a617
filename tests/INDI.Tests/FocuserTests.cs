/*
 * Tests focuser moves over INDI: relative moves in a chosen direction, an absolute move, and
 * abort.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace INDI.Tests
{
    public class FocuserTests
    {
        const string FOCUSER = "ASCOM Simulator Focuser";

        [Fact]
        public void RelativeMoveGoesTicksInTheChosenDirection()
        {
            using (Session session = new Session("ASCOM.Simulator.Focuser"))
            {
                session.Connect(FOCUSER);
                session.New("Switch", FOCUSER, "FOCUS_MOTION", "FOCUS_INWARD", "On");
                session.Expect("name='FOCUS_MOTION' state='Ok'", "message='Direction set to inward'", "'FOCUS_INWARD'>On<");
                session.New("Number", FOCUSER, "REL_FOCUS_POSITION", "FOCUS_RELATIVE_POSITION", "300");
                // Inward 300 from the starting 5000 ends at 4700.
                session.Expect("name='ABS_FOCUS_POSITION' state='Ok'", ">4700<");
                session.New("Switch", FOCUSER, "FOCUS_MOTION", "FOCUS_OUTWARD", "On");
                session.Expect("message='Direction set to outward'");
                session.New("Number", FOCUSER, "REL_FOCUS_POSITION", "FOCUS_RELATIVE_POSITION", "1000");
                // Outward 1000 from 4700 ends at 5700, so relative moves count from the current
                // position.
                session.Expect("name='ABS_FOCUS_POSITION' state='Ok'", ">5700<");
            }
        }

        [Fact]
        public void AbsoluteMoveIsReportedBusyThenOkThere()
        {
            using (Session session = new Session("ASCOM.Simulator.Focuser"))
            {
                session.Connect(FOCUSER);
                session.New("Number", FOCUSER, "ABS_FOCUS_POSITION", "FOCUS_ABSOLUTE_POSITION", "8000");
                session.Expect("name='ABS_FOCUS_POSITION' state='Busy'");
                // The move is reported Busy while it runs and Ok once at 8000.
                session.Expect("name='ABS_FOCUS_POSITION' state='Ok'", ">8000<");
            }
        }

        [Fact]
        public void AbortHaltsTheFocuser()
        {
            using (Session session = new Session("ASCOM.Simulator.Focuser"))
            {
                session.Connect(FOCUSER);
                session.New("Number", FOCUSER, "ABS_FOCUS_POSITION", "FOCUS_ABSOLUTE_POSITION", "10000");
                session.Expect("name='ABS_FOCUS_POSITION' state='Busy'");
                // Abort during a move to 10000: the abort vector answers Ok, then a message
                // follows, then the position report.
                session.New("Switch", FOCUSER, "FOCUS_ABORT_MOTION", "ABORT", "On");
                session.Expect("name='FOCUS_ABORT_MOTION' state='Ok'");
                session.Expect("<message device='" + FOCUSER + "'", "message='Motion aborted'");
                string line = session.Expect("name='ABS_FOCUS_POSITION' state='Ok'");
                // Pulls the digits between > and < out of the position line.
                int position = int.Parse(Regex.Match(line, ">(\\d+)<").Groups[1].Value, CultureInfo.InvariantCulture);
                // The stopping point must lie strictly between the start of 5000 and the target of
                // 10000, showing the move halted midway; 1.2 s without a position report shows
                // that it stays halted.
                Assert.InRange(position, 5001, 9999);
                session.Absent(1.2, "name='ABS_FOCUS_POSITION'");
            }
        }
    }
}
