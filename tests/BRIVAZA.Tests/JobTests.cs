using System.IO;
using System.Linq;
using Xunit;

namespace BRIVAZA.Tests
{
    // Each job through Program.Main: BRIVAZA.exe run under mono against the stand-in server.
    [Collection("BRIVAZA.exe")]
    public class JobTests : IClassFixture<ObligationServer>
    {
        const string Devices = @"Software\IXVEVO\HPActiveSupport\Devices";
        readonly ObligationServer server;
        readonly Machine pc = new Machine();

        public JobTests(ObligationServer server)
        {
            this.server = server;
        }

        [Fact]
        public void CheckThisPcWritesItsWarrantyAndKeepsBornOnDatesInStep()
        {
            pc.Bios("CND2222222", "ABC123");
            pc.OptIn();
            // OOBE finished 2025-03-04 (SYSTEMTIME: year, month, day of week, day)
            pc.Set(@"Software\Microsoft\Windows\CurrentVersion\OOBE\Stats", "EndTimeStamp", "6QcDAAIABAA=", "bytearray");

            string log = pc.Run();

            Assert.Contains("End session", log);
            Assert.Equal("20220501", pc.Get(Machine.Warranty, "WSD"));
            Assert.Equal("20250430", pc.Get(Machine.Warranty, "WED"));
            Assert.Equal("20280430", pc.Get(Machine.Warranty, "CED"));
            Assert.Equal("20250501", pc.Get(Machine.Warranty, "HSD"));
            Assert.Equal("GB,DE", pc.Get(Machine.Warranty, "Countries"));
            Assert.Equal("", pc.Get(Machine.Warranty, "MsgCodes"));
            Assert.Equal(Machine.Today, pc.Get(Machine.Warranty, "User_Check_Date"));
            Assert.Equal("1", pc.Get(Machine.Warranty, "HPEWS_Status"));
            Assert.Equal("20250304", pc.Get(Machine.Warranty, "Born_On_Date"));
            Assert.Equal("Diags.Warranty=20250304", File.ReadAllText(pc.File("casl.txt")).Trim());
            Assert.Single(server.IisLines("CND2222222"));
        }

        [Fact]
        public void CheckOneDeviceQueriesItsFullSerialAndKeepsTheLaterWarranty()
        {
            pc.OptIn();
            pc.Set(Devices + @"\5CD1234567", "FullSerialNumber", "5CD1234567X1Y2");

            string log = pc.Run("/s", "5CD1234567:ABC123");

            Assert.Contains("Select full SN: 5CD1234567X1Y2", log);
            Assert.Equal("true", pc.Get(Devices + @"\5CD1234567", "UseFullSerial"));
            Assert.Equal("20270531", pc.Get(Machine.Warranty + @"\5CD1234567X1Y2", "WED"));
            Assert.Equal("20250531", pc.Get(Machine.Warranty + @"\5CD1234567", "WED"));
            Assert.Null(pc.Get(Machine.Warranty, "WED"));
            Assert.True(File.Exists(Path.Combine(pc.File("home"), ".local", @"share\HP\HP Support Framework\Obligations\5CD1234567X1Y2.xml")));
        }

        [Fact]
        public void CheckAListWritesEachDevice()
        {
            pc.OptIn();
            File.WriteAllLines(pc.File("list.txt"), new[] { "CND1111111 AAA111", "", "CND3333333 BBB222", "NOSUCH0001 CCC333", "CND4444444" });

            pc.Run("/f", pc.File("list.txt"));

            Assert.Equal("20260114", pc.Get(Machine.Warranty + @"\CND1111111", "WED"));
            Assert.Equal("20260131", pc.Get(Machine.Warranty + @"\CND3333333", "SED"));
            Assert.Equal("FR", pc.Get(Machine.Warranty + @"\CND3333333", "Countries"));
            Assert.Equal("200", pc.Get(Machine.Warranty + @"\NOSUCH0001", "MsgCodes"));
            Assert.Null(pc.Get(Machine.Warranty + @"\NOSUCH0001", "WSD"));
            Assert.Equal("0", pc.Get(Machine.Warranty + @"\NOSUCH0001", "HPEWS_Status"));
            Assert.Null(pc.Get(Machine.Warranty, "HPEWS_Status"));
            Assert.Single(server.IisLines("NOSUCH0001"));
        }

        [Fact]
        public void InitializeSetsBornOnDateAndWsdOnceSetupIsComplete()
        {
            pc.Bios("CND1111111", "AAA111");
            Assert.Contains("still in setup", pc.Run("/i"));
            Assert.Null(pc.Get(Machine.Warranty, "Born_On_Date"));

            pc.Set(@"Software\Microsoft\Windows\CurrentVersion\Setup\State", "ImageState", "IMAGE_STATE_COMPLETE");
            pc.Run("/i");

            Assert.Equal(Machine.Today, pc.Get(Machine.Warranty, "Born_On_Date"));
            Assert.Equal(Machine.Today, pc.Get(Machine.Warranty, "WSD"));
            Assert.Equal("Diags.Warranty=" + Machine.Today, File.ReadAllText(pc.File("casl.txt")).Trim());
        }

        [Fact]
        public void ResetIsRefusedWithoutTheResetFile()
        {
            pc.Bios("CND1111111", "AAA111");
            pc.Set(Machine.Warranty, "WSD", "20200101");

            string log = pc.Run("/r");

            Assert.Contains("Reset file does not exist", log);
            Assert.Equal("20200101", pc.Get(Machine.Warranty, "WSD"));
            Assert.False(File.Exists(pc.File("casl.txt")));
        }

        [Fact]
        public void SerialOutsideThePatternIsNotQueried()
        {
            pc.OptIn();
            Assert.Contains("Device list is empty", pc.Run("/s", "CND-111111:AAA111"));
            Assert.Null(pc.Get(Machine.Warranty + @"\CND-111111", "MsgCodes"));
        }

        [Fact]
        public void DeviceCheckedTodayIsOnlyLoggedAsCached()
        {
            pc.OptIn();
            pc.Set(Machine.Warranty + @"\CND1111112", "User_Check_Date", Machine.Today);

            pc.Run("/s", "CND1111112:AAA111");

            Assert.Null(pc.Get(Machine.Warranty + @"\CND1111112", "MsgCodes"));
            Assert.EndsWith("&cached=1", server.IisLines("CND1111112").Single());
        }

        [Fact]
        public void FaultReplyLeavesRecheckCodes()
        {
            pc.OptIn();
            // ten devices whose tenth has a full serial: eleven in one request, more than the service takes
            File.WriteAllLines(pc.File("list.txt"), Enumerable.Range(1, 9).Select(i => "FAULT0000" + i + " AAA111").Concat(new[] { "5CD1234567 ABC123" }));
            pc.Set(Devices + @"\5CD1234567", "FullSerialNumber", "5CD1234567X1Y2");

            string log = pc.Run("/f", pc.File("list.txt"));

            Assert.Contains("Fault response from AWS", log);
            Assert.Equal("-1", pc.Get(Machine.Warranty + @"\FAULT00001", "MsgCodes"));
            Assert.Equal("-1", pc.Get(Machine.Warranty + @"\5CD1234567", "MsgCodes"));
        }

        [Fact]
        public void MissingListFileEndsTheRun()
        {
            Assert.Contains("Test File does not exist", pc.Run("/f", pc.File("none.txt")));
        }

        [Fact]
        public void ShortSystemFamilyStillChecksThisPc()
        {
            pc.OptIn();
            File.WriteAllText(pc.File("wmi.txt"), "MS_SystemInformation.SystemSKU=AAA111\nMS_SystemInformation.SystemFamily=HP\nWin32_BIOS.SerialNumber=CND1111111\n");

            pc.Run();

            Assert.Equal("20260114", pc.Get(Machine.Warranty, "WED"));
        }

        [Fact]
        public void BiosWithoutSerialEndsTheRunQuietly()
        {
            pc.OptIn();
            File.WriteAllText(pc.File("wmi.txt"), "MS_SystemInformation.SystemSKU=ABC123\n");

            string log = pc.Run("/u");

            Assert.Contains("do not exist in Bios", log);
            Assert.DoesNotContain("End session", log);
            Assert.Null(pc.Get(Machine.Warranty, "User_Check_Date"));
        }
    }

    // Runs in the same collection as JobTests, so never while the stand-in server is up.
    [Collection("BRIVAZA.exe")]
    public class ServiceDownTests
    {
        [Fact]
        public void UnreachableServiceLeavesRecheckCode()
        {
            Machine pc = new Machine();
            pc.OptIn();

            pc.Run("/s", "CND1111111:AAA111");

            Assert.Equal("-1", pc.Get(Machine.Warranty + @"\CND1111111", "MsgCodes"));
        }
    }
}
