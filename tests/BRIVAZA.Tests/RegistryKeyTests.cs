using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace BRIVAZA.Tests
{
    public class RegistryKeyTests
    {
        const string Warranty = @"Software\HP\HPActiveSupport\HPSF\Warranty";

        static RegistryKeyTests()
        {
            // Mono's file registry: this process keeps HKLM in a folder of its own
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "brivaza-tests-" + Guid.NewGuid()));
        }

        static string Read(string key, string name)
        {
            using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(key))
            {
                return reg == null ? null : (string)reg.GetValue(name);
            }
        }

        [Fact]
        public void LocalPcUsesTheWarrantyKeyAndOtherDevicesTheirOwn()
        {
            Utilities.PCSerialNumber = "PC00000001";
            Utilities.isExternalSN = false;
            Utilities.writeHPSF_Registry("WED", "20300101", "DEV0000001");   // checking this PC: always the PC's key
            Assert.Equal("20300101", Read(Warranty, "WED"));
            Assert.Null(Read(Warranty + @"\DEV0000001", "WED"));

            Utilities.isExternalSN = true;
            Utilities.writeHPSF_Registry("CED", "20310101", "PC00000001");
            Utilities.writeHPSF_Registry("CED", "20320101", "DEV0000001");
            Assert.Equal("20310101", Read(Warranty, "CED"));
            Assert.Equal("20320101", Read(Warranty + @"\DEV0000001", "CED"));

            Registry.LocalMachine.CreateSubKey(Warranty).SetValue("User_Check_Date", DateTime.Now.AddDays(-5).ToString("yyyyMMdd"));
            Utilities.writeHPSF_Registry("User_Check_Date", Utilities.getCurrentDate(), "DEV0000001");
            Assert.Equal(5, Utilities.getLastCheck("PC00000001"));
            Assert.Equal(5, Utilities.getLastCheck(""));
            Assert.Equal(0, Utilities.getLastCheck("DEV0000001"));
            Assert.Equal(10000, Utilities.getLastCheck("DEV0000002"));
        }
    }
}
