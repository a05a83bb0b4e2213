using System;
using RalraDor.Network.CommonLibrary;
using Xunit;

namespace RalraDor.Tests
{
    public class DateConverterTests
    {
        [Fact]
        public void TimestampRoundTrips()
        {
            var date = new DateTime(2026, 12, 10, 15, 7, 3, DateTimeKind.Utc);
            Logger.Info("date {0}", date);
            string stamp = DateConverter.UTCDateToUtcTimeStampAsString(date);
            Assert.Equal("1796915223", stamp);
            Assert.Equal(date, DateConverter.UtcTimeStampStringToUTCDate(stamp));
        }
    }
}
