/*
 * Device-free tests of the configuration value types and of ExtractString: flag bit packing in
 * RTMGeneralConfig, overlapping bit properties and name-blind equality in RTMChannelConfig, clone
 * independence in CalnoFenConfig, and payload extraction with control-byte blanking.
 */
using System;
using RtmFitter.CalnoFen;
using Xunit;

namespace RtmFitter.Tests
{
    public class RulesTests
    {
        [Fact]
        public void GeneralConfig_FlagBitsAndBytes()
        {
            RTMGeneralConfig gc = new RTMGeneralConfig(0x80, 0, 0f);
            gc.Filter_Flags = 5;
            gc.Isolated_TC_Flag = true;
            gc.Permanent_Power_Flag = false;
            gc.Units_Flags = 2;
            // 0xDE is built as follows: bit 7 comes from the constructor's 0x80, filter 5 fills
            // bits 4-6 (0x50), units 2 fill bits 0-1 (0x02), and bits 2-3 are both set. The next
            // assert shows that permanent true with isolated false clears both, giving 0xD2. So
            // one of those bits is set for isolated, and the other is set when permanent power is
            // off.
            Assert.Equal(0xDE, gc.Flags);
            Assert.Equal("°F", gc.GetUnidadTemp());
            gc.Permanent_Power_Flag = true;
            gc.Isolated_TC_Flag = false;
            Assert.Equal(0xD2, gc.Flags);
            Assert.True(gc.Permanent_Power_Flag);

            // Read from offset 1, the leading 9 is skipped: flags are 0x25, 0xFE is read as signed
            // decimals -2, and the float at bytes 3-6 is the manual CJ.
            byte[] data = new byte[] { 9, 0x25, 0xFE, 0, 0, 0, 0 };
            Array.Copy(BitConverter.GetBytes(-3.5f), 0, data, 3, 4);
            RTMGeneralConfig parsed = new RTMGeneralConfig(data, 1);
            Assert.Equal(new RTMGeneralConfig(0x25, -2, -3.5f), parsed);
            // The write block carries the same fields from offset 5. Reading it back there must
            // give an equal config.
            byte[] block = RTMMetricsBlocks.ConfiguraGeneralWriteBlock(parsed.Flags, parsed.Decimales, parsed.CJManual);
            Assert.Equal(parsed, new RTMGeneralConfig(block, 5));
            // A config differing only in decimals is not equal, so equality compares decimals.
            Assert.NotEqual(parsed, new RTMGeneralConfig(0x25, -1, -3.5f));
        }

        [Fact]
        public void ChannelConfig_BitsShareTheLowBits_AndEqualsIgnoresName()
        {
            RTMChannelConfig c = new RTMChannelConfig("05", 4, 0xFF);
            c.CJ_Config = RTMMetricsBlocks.CJ_MANUAL;
            // CJ_MANUAL on 0xFF gives 0xFE. Setting Wire_Config to 1 then makes CJ_Config read 1,
            // so the two properties share low bits. Clearing the three flags afterwards leaves
            // 0x2D.
            Assert.Equal(0xFE, c.Config);
            c.Wire_Config = 1;
            Assert.Equal(1, c.CJ_Config);
            c.Electric_Config = false;
            c.Intensity_Config = false;
            c.Resistence_Config = false;
            Assert.Equal(0x2D, c.Config);
            Assert.False(c.Electric_Config || c.Intensity_Config || c.Resistence_Config);

            RTMChannelConfig other = c.Clone();
            other.Name = "TC5";
            // The clone differs only in Name and is equal; a different sensor or channel makes it
            // unequal.
            Assert.Equal(c, other);
            other.Sensor = 9;
            Assert.NotEqual(c, other);
            Assert.NotEqual(c, new RTMChannelConfig("06", 4, 0x2D));
        }

        [Fact]
        public void CalnoFenConfig_CloneIsEqualAndIndependent()
        {
            CalnoFenConfig config = new CalnoFenConfig();
            config.GeneralConfig = new RTMGeneralConfig(0x13, 2, 4f);
            config.SetSensor(17, 205);
            CalnoFenConfig clone = config.Clone();
            Assert.Equal(config, clone);
            // Sensor code 205 on index 17 also renames that channel to "PRT2", and the clone keeps
            // the name.
            Assert.Equal("PRT2", clone.Channels[17].Name);

            clone.SetConfig(3, 16);
            Assert.NotEqual(config, clone);
            Assert.Equal(0, config.GetConfig(3));
            clone.SetConfig(3, 0);
            // CJManual is changed on the clone's GeneralConfig after the channels match again.
            // Because the configs then differ, the general config is not shared with the original.
            clone.GeneralConfig.CJManual = 5f;
            Assert.NotEqual(config, clone);
            // Index 18 lies past the last channel, 17, and gives an empty name.
            Assert.Equal("", config.GetCanal(18));
        }

        [Fact]
        public void ExtractString_LimitsToThePayload_AndNormalizeBlanksControlBytes()
        {
            CalnoFenProtocol p = new CalnoFenProtocol(null);
            byte[] block = { (byte)'*', (byte)'Q', 0, 0, 6, (byte)'C', (byte)'H', 0x0D, (byte)'1', 0x0A, (byte)'x', (byte)'y' };
            // The payload length byte 6 limits the string to bytes 5-10, so the trailing 'y' is
            // dropped.
            Assert.Equal("CH\r1\nx", p.ExtractString(block));
            Assert.Equal("CH 1 x", p.ExtractString(block, true));
            // Blanking replaces CR and LF with spaces inside the array passed in, not only in the
            // returned string.
            Assert.Equal(32, block[7]);
            // A length of 9 with only 2 payload bytes gives the bytes that exist. A block shorter
            // than the 5-byte header gives null.
            Assert.Equal("CH", p.ExtractString(new byte[] { (byte)'*', (byte)'Q', 0, 0, 9, (byte)'C', (byte)'H' }));
            Assert.Null(p.ExtractString(new byte[] { (byte)'*', 0, 0, 0 }));
        }
    }
}
