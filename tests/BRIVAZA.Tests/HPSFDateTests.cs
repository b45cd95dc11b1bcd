using System;
using Xunit;

namespace BRIVAZA.Tests
{
    public class HPSFDateTests
    {
        [Theory]
        [InlineData("20240229", true)]
        [InlineData("2024022", false)]
        [InlineData("00000000", false)]
        [InlineData("20000101", false)]   // the reset BIOS date
        [InlineData(null, false)]
        public void ValidDatesAreRealDatesWrittenYyyyMMdd(string text, bool valid)
        {
            Assert.Equal(valid, Utilities.isValidDate(text));
        }

        [Fact]
        public void WeeksToDateGivesTheWeeksFirstDayAsSetDateTakesIt()
        {
            HPSFDate date = new HPSFDate();
            Assert.Equal("00000000", date.ToString());
            date.setDate(HPSFDate.weeksToDate(2024, 10));
            Assert.Equal(new DateTime(2024, 3, 4), date.getDate());
            date.addDays(30);
            Assert.Equal("20240403", date.ToString());
            date.setDate("2024");
            Assert.Equal("00000000", date.ToString());
        }
    }
}
