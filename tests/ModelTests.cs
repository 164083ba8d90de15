/*
 * Checks the model layer without any window. S7Address parses and displays addresses. S7ValueCodec
 * writes each S7DataType, and a WatchItem reads it back as text. PlcMemory clamps rule values and
 * grows its areas up to their limits. AppConfig saves and loads its file, and JsonConvert
 * round-trips whole numbers of each width.
 */
using System;
using System.IO;
using Xunit;

namespace zenrelin.S7Simulator.Tests
{
    public class AddressTests
    {
        [Fact]
        public void EachAreaFormParsesAndDisplays()
        {
            S7Address db = S7Address.Parse("DB5.DBW10");
            Assert.Equal(PlcMemory.AreaDB, db.Area);
            Assert.Equal(5, db.DbNumber);
            // The display form is always byte.bit, so the word width from DBW is not kept: DBW10
            // shows as DBX10.0.
            Assert.Equal("DB5.DBX10.0", db.ToDisplay());
            Assert.Equal(PlcMemory.AreaQ, S7Address.Parse("Q8").Area);
            Assert.Equal("Q8.0", S7Address.Parse("Q8").ToDisplay());
            // Lower-case area letters and a leading % are both accepted, and display uses upper
            // case without the %.
            Assert.Equal("I3.7", S7Address.Parse("i3.7").ToDisplay());
            Assert.Equal("M10.1", S7Address.Parse("%M10.1").ToDisplay());
        }

        /// <summary>
        /// Bit 8 or 9 is past a byte's bits 0 to 7. %M10 is rejected even though Q8 with no bit is
        /// accepted. T is not an accepted area. Numbers too large for their field are rejected
        /// instead of wrapping. Every rejection must also set a non-empty error.
        /// </summary>
        [Theory]
        [InlineData("DB1.DBX0.8")]
        [InlineData("M2.9")]
        [InlineData("%M10")]
        [InlineData("T5")]
        [InlineData("DB99999999999.DBW0")]
        [InlineData("%M99999999999.0")]
        [InlineData(" ")]
        public void BadAddressesAreRejected(string text)
        {
            Assert.False(S7Address.TryParse(text, out _, out string error));
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Fact]
        public void WatchItemAndRuleReportABadAddress()
        {
            // The same unreadable address is handled in two ways: WatchItem.Refresh returns false
            // and stores the error text, while SimRule.Parsed throws FormatException.
            var w = new WatchItem { Address = "DB1.DBC16" };
            Assert.False(w.Refresh(new PlcMemory(), true));
            Assert.StartsWith("地址错误", w.Error);
            Assert.Throws<FormatException>(() => new SimRule { Address = "DB1.DBC16" }.Parsed);
        }
    }

    public class ValueTests
    {
        [Theory]
        [InlineData(S7DataType.Bool, "DB1.DBX2.3", "1", "1")]
        [InlineData(S7DataType.Byte, "M4", "300", "255")]
        [InlineData(S7DataType.Word, "I6", "-5", "0")]
        [InlineData(S7DataType.Int, "Q6", "-2", "-2")]
        [InlineData(S7DataType.DWord, "DB2.DBD0", "4294967294", "4294967294")]
        [InlineData(S7DataType.DInt, "DB2.DBD4", "-70000", "-70000")]
        [InlineData(S7DataType.Real, "DB2.DBD8", "1.5", "1.5")]
        [InlineData(S7DataType.LReal, "DB2.DBB12", "0.1", "0.1")]
        public void EachTypeIsWrittenAndReadBack(S7DataType type, string address, string text, string expected)
        {
            var memory = new PlcMemory();
            var w = new WatchItem { Address = address, DataType = type };
            S7ValueCodec.Write(memory, S7Address.Parse(address), type, w.StringLength, true, text, w.GetEncoding());
            Assert.True(w.Refresh(memory, true));
            Assert.Equal(expected, w.Value);
        }

        [Fact]
        public void NumbersAreBigEndianAndBitsStayInTheirByte()
        {
            var memory = new PlcMemory();
            S7ValueCodec.Write(memory, S7Address.Parse("M0"), S7DataType.DInt, 0, true, "-2");
            S7ValueCodec.Write(memory, S7Address.Parse("M4.5"), S7DataType.Bool, 0, true, "TRUE");
            // DInt -2 is stored most significant byte first as FF FF FF FE. TRUE at M4.5 sets bit
            // 5 of byte 4, which is 0x20, and leaves the other bits of that byte alone.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFE, 0x20 }, memory.ReadBytes(PlcMemory.AreaM, 0, 0, 5));
        }

        [Fact]
        public void StringsWithAndWithoutHeaderUseTheNamedEncoding()
        {
            var memory = new PlcMemory();
            var w = new WatchItem { Address = "DB3.DBB0", DataType = S7DataType.String, StringLength = 10, StringEncodingName = "GB2312" };
            S7Address addr = S7Address.Parse(w.Address);
            S7ValueCodec.Write(memory, addr, w.DataType, 10, true, "中文ab", w.GetEncoding());
            // With the header, byte 0 is the maximum length 10 and byte 1 the used length. In
            // GB2312 the two Chinese characters take 2 bytes each and ab takes 1 each, so 4 + 2 =
            // 6. The text bytes follow from byte 2.
            Assert.Equal(new byte[] { 10, 6, 0xD6, 0xD0 }, memory.ReadBytes(PlcMemory.AreaDB, 3, 0, 4));
            Assert.True(w.Refresh(memory, true));
            Assert.Equal("中文ab", w.Value);

            // Without the header the text starts at byte 0, and Refresh has to be told the same
            // false to read it back.
            S7ValueCodec.Write(memory, addr, w.DataType, 10, false, "xyz", w.GetEncoding());
            Assert.True(w.Refresh(memory, false));
            Assert.Equal("xyz", w.Value);
        }

        [Fact]
        public void RuleValuesAreClampedAndBoolIsOneOrZero()
        {
            var memory = new PlcMemory();
            var rule = new SimRule { Address = "DB1.DBW0", DataType = S7DataType.Word };
            // 70000.4 is above the Word maximum, so 65535 is written, and Write returns the text
            // of the value it actually stored.
            Assert.Equal("65535", memory.Write(rule.Parsed, rule.DataType, rule, 70000.4, true));
            Assert.Equal(new byte[] { 0xFF, 0xFF }, memory.ReadBytes(PlcMemory.AreaDB, 1, 0, 2));
            // A Bool gets 1 for 0.37, so a small fraction is not rounded down to 0.
            Assert.Equal("1", memory.Write(S7Address.Parse("M0.1"), S7DataType.Bool, rule, 0.37, true));
            Assert.True(memory.ReadBit(PlcMemory.AreaM, 0, 1));
        }

        [Fact]
        public void AreasGrowUpToTheirLimitAndDbsAreCreatedOnDemand()
        {
            var memory = new PlcMemory();
            // A write at offset 10000 grows M to 16384 bytes, more than the 10001 bytes it needs.
            Assert.True(memory.WriteBytes(PlcMemory.AreaM, 0, 10000, new byte[] { 7 }));
            Assert.Equal(16384, memory.Snapshot(PlcMemory.AreaM, 0).Length);
            // A write at MaxFlagSize is past the limit and fails instead of growing the area.
            Assert.False(memory.WriteBytes(PlcMemory.AreaM, 0, PlcMemory.MaxFlagSize, new byte[] { 7 }));
            // A read past MaxIoSize returns zeros instead of failing.
            Assert.Equal(new byte[2], memory.ReadBytes(PlcMemory.AreaI, 0, PlcMemory.MaxIoSize, 2));
            // T cannot be written through WriteBytes.
            Assert.False(memory.WriteBytes(PlcMemory.AreaT, 0, 0, new byte[] { 7 }));
            // Writing to DB7 creates that block, and it is then the only DB number listed.
            Assert.True(memory.WriteBytes(PlcMemory.AreaDB, 7, 0, new byte[] { 7 }));
            Assert.Equal(new[] { 7 }, memory.GetDbNumbers());
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void SettingsRoundTripThroughTheFile()
        {
            string path = Path.GetTempFileName();
            try
            {
                AppConfig config = AppConfig.CreateDefault();
                config.RefreshIntervalMs = 250;
                config.Port = 1102;
                config.Save(path);
                string text = File.ReadAllText(path);
                // Save writes RefreshIntervalMs but leaves Port and WatchItems out of the file.
                Assert.Contains("\"RefreshIntervalMs\": 250", text);
                Assert.DoesNotContain("Port", text);
                Assert.DoesNotContain("WatchItems", text);

                AppConfig loaded = AppConfig.Load(path);
                Assert.Equal(250, loaded.RefreshIntervalMs);
                // Port was set to 1102 but is not in the file, so the loaded config has 102 again;
                // the 9 watch items and 4 rules likewise do not come from the file.
                Assert.Equal(102, loaded.Port);
                Assert.Equal(9, loaded.WatchItems.Count);
                Assert.Equal(4, loaded.Rules.Count);
                var memory = new PlcMemory();
                // Every loaded watch item must read successfully from a fresh memory, and every
                // loaded rule must point into a DB.
                Assert.All(loaded.WatchItems, w => Assert.True(w.Refresh(memory, loaded.UseS7StringHeader), w.Address));
                Assert.All(loaded.Rules, r => Assert.Equal(PlcMemory.AreaDB, r.Parsed.Area));

                File.WriteAllText(path, "not json");
                // Text that is not JSON, and JSON cut off partway, both load as defaults, with an
                // interval of 500, instead of throwing.
                Assert.Equal(500, AppConfig.Load(path).RefreshIntervalMs);
                File.WriteAllText(path, "{ \"RefreshIntervalMs\": 250, \"x\": [x");
                Assert.Equal(500, AppConfig.Load(path).RefreshIntervalMs);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// A test-only type whose fields cover a byte, a uint, a long and a byte array, to check
        /// that JsonConvert keeps each field's type when reading numbers back.
        /// </summary>
        public class Numbers { public byte B; public uint U; public long L; public byte[] Bytes; }

        [Fact]
        public void JsonReadsBackWholeNumbersOfEachType()
        {
            // Max = 3000000000 does not fit in an int and must still come back exactly.
            Assert.Equal(3000000000, JsonConvert.DeserializeObject<SimRule>(JsonConvert.SerializeObject(new SimRule { Max = 3000000000 })).Max);
            var n = JsonConvert.DeserializeObject<Numbers>(JsonConvert.SerializeObject(new Numbers { B = 200, U = 4000000000, L = 5000000000, Bytes = new byte[] { 1, 2 } }));
            // 4000000000 is above the int range and 5000000000 above the uint range; each must
            // come back in its own field type.
            Assert.Equal(new object[] { (byte)200, 4000000000u, 5000000000L }, new object[] { n.B, n.U, n.L });
            Assert.Equal(new byte[] { 1, 2 }, n.Bytes);
        }
    }
}
