using System;
using Xunit;

namespace BRIVAZA.Tests
{
    public class WarrantyDataTests
    {
        [Theory]
        [InlineData("", "Success")]
        [InlineData("999", "Success")]
        [InlineData(" 404 ", "Severe")]
        [InlineData("x,-1", "Recheck")]
        [InlineData("1,620", "Recheck")]   // the first listed code decides
        public void MessageCodesGiveTheReplyState(string codes, string expected)
        {
            Assert.Equal(expected, new WarrantyData { MsgCodes = codes }.ESReplyState.ToString());
        }

        static WarrantyData Data(string codes, int warrantyEndYear, int contractEndYear)
        {
            return new WarrantyData { MsgCodes = codes, WarrantyEndDate = new DateTime(warrantyEndYear, 1, 1), ContractEndDate = new DateTime(contractEndYear, 1, 1) };
        }

        [Fact]
        public void SelectFirstPrefersTheSerialWithoutErrorsThenTheLaterEnd()
        {
            Assert.False(WarrantyData.SelectFirst(Data("404", 2030, 2030), Data("", 2020, 2020)));
            Assert.True(WarrantyData.SelectFirst(Data("", 2020, 2020), Data("501", 2030, 2030)));
            Assert.False(WarrantyData.SelectFirst(Data("404", 2030, 2030), Data("501", 2020, 2020)));
            // both without errors: the later of warranty and contract end wins
            Assert.True(WarrantyData.SelectFirst(Data("", 2020, 2026), Data("", 2025, 2020)));
            Assert.False(WarrantyData.SelectFirst(Data("", 2025, 2020), Data("", 2020, 2025)));
        }
    }
}
