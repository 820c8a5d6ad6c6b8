/*
 * xUnit tests pin down TDataVolume as a decimal size split into bytes, kB, MB and GB slots, where
 * each of the lower three slots ends up between 0 and 999 and any excess carries into the next
 * slot. Each test builds values with the four-argument constructor and checks one behaviour on its
 * own: normalisation, arithmetic, ordering, hashing, text output or unit totals. No state is
 * shared between the tests.
 */
using System.Collections.Generic;
using Xunit;

namespace VelroZa.Tests
{
    public class TDataVolumeTests
    {
        [Fact]
        public void ConstructorCarriesWholeThousandsUpward()
        {
            // 1500 bytes leaves 500 and carries one into kB, making 1000 kB, which carries again
            // to leave 0 kB and 1 MB.
            TDataVolume lVolume = new TDataVolume(1500, 999, 0, 7);

            Assert.Equal(500u, lVolume.Bytes);
            Assert.Equal(0u, lVolume.KiloBytes);
            Assert.Equal(1u, lVolume.MegaBytes);
            Assert.Equal(7u, lVolume.GigaBytes);
        }

        [Fact]
        public void AdditionCarriesAndSubtractionBorrowsAndClampsAtZero()
        {
            Assert.True(new TDataVolume(100, 0, 1, 0) == new TDataVolume(600, 999, 0, 0) + new TDataVolume(500, 0, 0, 0));
            // 200 B minus 500 B must borrow through the empty kB and MB slots from the 1 GB,
            // giving 999 MB, 999 kB and 700 B.
            Assert.True(new TDataVolume(700, 999, 999, 0) == new TDataVolume(200, 0, 0, 1) - new TDataVolume(500, 0, 0, 0));
            // A result below zero comes out as zero instead of wrapping the unsigned slots.
            Assert.True(new TDataVolume(0, 0, 0, 0) == new TDataVolume(500, 0, 0, 0) - new TDataVolume(0, 1, 0, 0));
            Assert.True(new TDataVolume(0, 0, 0, 0) == new TDataVolume(5, 0, 0, 0) - new TDataVolume(5, 0, 0, 0));
        }

        [Fact]
        public void ComparisonsRankTheHigherSlotsFirst()
        {
            // 999,999 bytes is just under 1 MB, so the comparison must check the MB slot before
            // the lower ones.
            TDataVolume lSmall = new TDataVolume(999, 999, 0, 0);
            TDataVolume lLarge = new TDataVolume(0, 0, 1, 0);

            Assert.True(lSmall < lLarge);
            Assert.True(lLarge > lSmall);
            Assert.False(lSmall > lLarge);
            Assert.True(lSmall <= lLarge && lLarge >= lSmall);
            Assert.True(lSmall <= new TDataVolume(999, 999, 0, 0));
            Assert.True(lSmall != lLarge);
        }

        [Fact]
        public void EqualVolumesAreFoundAsHashKeys()
        {
            HashSet<TDataVolume> lVolumes = new HashSet<TDataVolume> { new TDataVolume(1500, 2, 0, 0) };

            // 1500 B plus 2 kB normalises to 500 B and 3 kB, so the match relies on the
            // constructor carrying before equality and hashing run.
            Assert.Contains(new TDataVolume(500, 3, 0, 0), lVolumes);
            Assert.DoesNotContain(new TDataVolume(500, 2, 0, 0), lVolumes);
        }

        [Fact]
        public void ToStringPicksTheSmallestUnitUnderAThousand()
        {
            Assert.Equal("999 B", new TDataVolume(999, 0, 0, 0).ToString());
            // The expected text uses the same F2 formatting under the current culture, so the
            // decimal separator matches whatever the machine uses.
            Assert.Equal(1.5.ToString("F2") + " kB", new TDataVolume(500, 1, 0, 0).ToString());
            Assert.Equal(1.234.ToString("F2") + " MB", new TDataVolume(500, 234, 1, 0).ToString());
            Assert.Equal(2.0.ToString("F2") + " GB", new TDataVolume(0, 0, 0, 2).ToString());
        }

        [Fact]
        public void GetTotalScalesByThePowerOfAThousandOfEachUnit()
        {
            TDataVolume lVolume = new TDataVolume(500, 234, 1, 0);

            // 500 B, 234 kB and 1 MB total 1,234,500 bytes, and each larger unit divides this by
            // another 1000. The last argument is the number of decimal places compared.
            Assert.Equal(1234500.0, lVolume.GetTotal(EBandwidthUnits.Bps), 6);
            Assert.Equal(1234.5, lVolume.GetTotal(EBandwidthUnits.KBps), 6);
            Assert.Equal(1.2345, lVolume.GetTotal(EBandwidthUnits.MBps), 9);
            Assert.Equal(0.0012345, lVolume.GetTotal(EBandwidthUnits.GBps), 12);
        }
    }
}
