using System;
using System.Xml;
using Xunit;
using static OSInteraction.OSInteraction;

namespace BRIVAZA.Tests
{
    public class OSReplyTests
    {
        static string Obligation(int id, string start, string end, string country, string type, string warrantyType, params string[] productCodes)
        {
            string xml = "<lnkServiceObligations><serviceObligationIdentifier>" + id + "</serviceObligationIdentifier><serviceObligationStartDate>" + start +
                "</serviceObligationStartDate><serviceObligationEndDate>" + end + "</serviceObligationEndDate><iso2CharacterCountryCode>" + country +
                "</iso2CharacterCountryCode><serviceObligationTypeCode>" + type + "</serviceObligationTypeCode>" +
                (warrantyType == null ? "" : "<warrantyTypeCode>" + warrantyType + "</warrantyTypeCode>") + "</lnkServiceObligations>";
            foreach (string code in productCodes)
            {
                xml += "<lnkServiceObligationHeaderOffer><serviceObligationIdentifier>" + id + "</serviceObligationIdentifier><serviceProductTypeCode>" + code + "</serviceProductTypeCode></lnkServiceObligationHeaderOffer>";
            }
            return xml;
        }

        static OSReply Reply(string content)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<return>" + content + "</return>");
            return new OSReply("SN1", "PN1", doc.DocumentElement);
        }

        [Fact]
        public void ObligationsAreSortedIntoWarrantyAndCarePacks()
        {
            OSReply reply = Reply(
                Obligation(1, "2021-01-01", "2024-01-01", "US", "W", "FR") +
                Obligation(2, "2020-06-01", "2025-06-01", "US", "C", null) +      // care pack contract: warranty end, hardware dates
                Obligation(3, "2022-01-01", "2026-01-01", "US", "W", null, "SS01") + // product code wins over type W
                Obligation(4, "2019-01-01", "2027-01-01", "US", "W", null, "HS01") +
                Obligation(5, "bad", "2030-01-01", "US", "W", "FR"));               // no start date: counts nowhere

            Assert.Equal(new DateTime(2021, 1, 1), reply.WSD);
            Assert.Equal(new DateTime(2025, 6, 1), reply.WED);
            Assert.Equal(new DateTime(2019, 1, 1), reply.HSD);
            Assert.Equal(new DateTime(2027, 1, 1), reply.HED);
            Assert.Equal(new DateTime(2022, 1, 1), reply.SSD);
            Assert.Equal(new DateTime(2026, 1, 1), reply.SED);
            Assert.True(reply.HardwareCarepackPresent);
            Assert.True(reply.SoftwareCarepackPresent);
            Assert.Equal(5, reply.Obligations.Count);
        }

        [Fact]
        public void BaseWarrantyAloneHasNoCarePackDates()
        {
            OSReply reply = Reply(Obligation(1, "2021-01-01", "2024-01-01", "US", "W", null, "FR"));

            Assert.Equal(new DateTime(2024, 1, 1), reply.WED);
            Assert.False(reply.HardwareCarepackPresent || reply.SoftwareCarepackPresent);
            Assert.Equal(DateTime.MinValue, reply.HED);
            Assert.Equal(DateTime.MinValue, reply.SED);
        }

        [Fact]
        public void FieldWarrantyCountryLeadsCountriesThenCarePackCountries()
        {
            OSReply reply = Reply(
                Obligation(1, "2021-01-01", "2024-01-01", "DE", "P", null) +
                Obligation(2, "2021-01-01", "2024-01-01", "GB", "W", "FR") +
                Obligation(3, "2021-01-01", "2024-01-01", "IT", "W", null, "SS01") +
                "<lnkServiceObligationMessages><messageCode>305</messageCode><messageText>a</messageText></lnkServiceObligationMessages>" +
                "<lnkServiceObligationMessages><messageCode>1</messageCode><messageText>b</messageText><messageComment>c</messageComment></lnkServiceObligationMessages>");

            Assert.Equal("GB,DE,IT", reply.CountriesCSV);
            Assert.Equal("305,1", reply.MessageCodesCSV);
            Assert.Equal("b [c]", reply.Messages[1].MessageText);
        }
    }
}
