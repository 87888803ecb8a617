/*
 * Tests a filter wheel slot change over INDI, reported Busy then Ok.
 */
using Xunit;

namespace INDI.Tests
{
    public class FilterWheelTests
    {
        const string WHEEL = "ASCOM Simulator FilterWheel";

        [Fact]
        public void FilterSlotTurnsTheWheelBusyThenOk()
        {
            using (Session session = new Session("ASCOM.Simulator.FilterWheel"))
            {
                session.New("Switch", WHEEL, "CONNECTION", "CONNECT", "On");
                // The slot number is defined with range 0 to 4 in steps of 1, starting at 1, and
                // slots 1 and 4 are named Luminance and Blue.
                session.Expect("name='FILTER_SLOT'", "'FILTER_SLOT_VALUE' label='Slot number' format='%2.0f' min='0' max='4' step='1'>1<");
                session.Expect("name='FILTER_NAME'", "'FILTER_NAME_VALUE_1' label='Slot #1'>Luminance<", "'FILTER_NAME_VALUE_4' label='Slot #4'>Blue<");
                session.Expect("name='CONNECTION' state='Ok'");
                // After CONNECTION turns Ok, a poll reports slot 1.
                session.Expect("name='FILTER_SLOT' state='Ok'", ">1<");
                session.New("Number", WHEEL, "FILTER_SLOT", "FILTER_SLOT_VALUE", "4");
                session.Expect("name='FILTER_SLOT' state='Busy'");
                session.Expect("name='FILTER_SLOT' state='Ok'", "'FILTER_SLOT_VALUE'>4<");
            }
        }
    }
}
