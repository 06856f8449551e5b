/*
 * Tests the H-pattern slot rules through Run by writing a stick reading, advancing polling with
 * Tick and reading the keys recorded since the last Keys call. A first Tick and Keys in neutral
 * discard whatever start-up produced. That way only the move under test is asserted.
 */
using Xunit;

namespace Joystick.Tests
{
    // The gear-slot rules of the H pattern, one polling tick at a time. Positions as shipped: left -500,
    // centre -300..300, right 500, top -500, bottom 500 (raw 0..65535 scaled into -1000..1000).
    public class GearTests
    {
        /// <summary>
        /// Worked through the scaling: raw 18000 becomes -1000 + round(18000 × 2000 / 65535) =
        /// -451, past centre yet short of left at -500, so no key is sent. With mostright 800, raw
        /// 55000 gives 678, still slot 5, and only 1000 reaches the 7/8 column.
        /// </summary>
        [Theory]
        [InlineData("1000", "0 0", "1")]
        [InlineData("1000", "0 65535", "2")]
        [InlineData("1000", "32768 0", "3")]
        [InlineData("1000", "32768 65535", "4")]
        [InlineData("1000", "65535 0", "5")]
        [InlineData("1000", "65535 65535", "6")]
        [InlineData("1000", "18000 0", null)]
        [InlineData("1000", "0 32768", null)]
        [InlineData("800", "55000 0", "5")]
        [InlineData("800", "65535 0", "7")]
        [InlineData("800", "65535 65535", "8")]
        public void EachSlotHoldsItsGearAndNeutralReleasesAll(string mostright, string stick, string gear)
        {
            using (Run run = new Run(Run.Neutral, "Positions", "mostright", mostright))
            {
                run.Tick();
                run.Keys();
                run.Stick(stick);
                run.Tick();
                run.Tick();
                Assert.Equal(gear == null ? new string[0] : new[] { "key " + gear + " down", "key " + gear + " down" }, run.Keys());
                run.Stick(Run.Neutral);
                run.Tick();
                run.Tick();
                string[] up = { "key 1 up", "key 2 up", "key 3 up", "key 4 up", "key 5 up", "key 6 up", "key 7 up", "key 8 up", "key r up" };
                Assert.Equal(gear == null ? new string[0] : up, run.Keys());
            }
        }

        /// <summary>
        /// Button 0 held turns the bottom-right slot into reverse, while button 1 does not; with
        /// one-tap, three ticks give a single press and release.
        /// </summary>
        [Theory]
        [InlineData("0", "", "key 6 down|key 6 down|key 6 down")]
        [InlineData("0", "0", "key r down|key r down|key r down")]
        [InlineData("0", "1", "key 6 down|key 6 down|key 6 down")]
        [InlineData("1", "", "key 6 down|key 6 up")]
        [InlineData("1", "0", "key r down|key r up")]
        public void OneTapDoesNotRepeatAndReverseNeedsButtonZero(string onetap, string buttons, string keys)
        {
            using (Run run = new Run(Run.Neutral + "\n" + buttons, "Advanced", "onetap", onetap))
            {
                run.Tick();
                run.Keys();
                run.Stick("65535 65535\n" + buttons);
                run.Tick();
                run.Tick();
                run.Tick();
                Assert.Equal(keys, string.Join("|", run.Keys()));
            }
        }
    }
}
