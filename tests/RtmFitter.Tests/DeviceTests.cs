/*
 * Integration tests of CalnoFenProtocol over serial lines. Device either opens the line that the
 * device program answers on, or a silent pseudo-terminal pair whose far end the test writes to
 * itself, to fake replies byte by byte. Faked replies follow the frame the protocol expects: '*',
 * the command byte, two bytes, a payload length and the payload. One device process serves the
 * whole run and keeps its memory between tests, so a test that changes the general config restores
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using RtmFitter.CalnoFen;
using Xunit;

namespace RtmFitter.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void Startup_ReadsTheGeneralConfig_AndASilentLineIsIncomplete()
        {
            // The device program starts with general bytes {0, 3, 0, ...}, so the expected config
            // is flags 0, 3 decimals and a manual CJ of 0.
            using (Device d = new Device())
            {
                Assert.True(d.sc.sp.IsOpen);
                RTMGeneralConfig gc;
                Assert.Equal(0, d.protocol.ReadGeneralConf(out gc));
                Assert.Equal(new RTMGeneralConfig(0, 3, 0f), gc);
            }

            SerialPort far;
            using (Device d = Device.Silent(out far))
            using (far)
            {
                RTMGeneralConfig gc;
                // Nothing answers on a silent line, and the protocol reports that as code 2,
                // "Block is incomplete", rather than as a separate timeout code.
                int res = d.protocol.ReadGeneralConf(out gc);
                Assert.Equal(2, res);
                Assert.Equal("Block is incomplete", CalnoFenErrorCodes.GetErrorMsg(res));
            }
        }

        [Fact]
        public void SendCmd_AReplyNotStartingWithStarIsOutOfStep_AndAMissingPayloadIsIncomplete()
        {
            SerialPort far;
            using (Device d = Device.Silent(out far))
            using (far)
            {
                // The frame starts with '#', the request marker, instead of '*', so SendCmd
                // returns 31. resp's fifth byte is 0, not the 6 the far end wrote.
                far.Write(new byte[] { (byte)'#', (byte)'G', 0, 0, 6 }, 0, 5);
                byte[] resp;
                Assert.Equal(31, d.protocol.SendCmd(RTMMetricsBlocks.LeerCanalBlock(0), out resp, 10));
                Assert.Equal(0, resp[4]);

                // The header announces 10 payload bytes but only 3 follow, which gives code 2.
                far.Write(new byte[] { (byte)'*', (byte)'Q', 0, 0, 10, 1, 2, 3 }, 0, 8);
                Assert.Equal(2, d.protocol.SendCmd(RTMMetricsBlocks.LeerCanalBlock(0), out resp, 10));
                d.sc.readComm();
                // SendCmdCQ reads two replies: first an empty 'C' acknowledgement, then the
                // reading. Here the first reply is complete and the second announces 10 bytes but
                // carries 3, which again gives code 2.
                far.Write(new byte[] { (byte)'*', (byte)'C', 0, 0, 0, (byte)'*', (byte)'C', 0, 0, 10, 1, 2, 3 }, 0, 13);
                Assert.Equal(2, d.protocol.SendCmdCQ(RTMMetricsBlocks.LeerCanalBlock(0), out resp, 10));
            }
        }

        [Fact]
        public void Test_ASlowExternalPortIsAwaited()
        {
            SerialPort far;
            using (Device d = Device.Silent(out far))
            using (far)
            {
                // Each reply comes 1.5 s after its request, so success shows that an external port
                // answering that late is still accepted with the default timeout and retries.
                Device.Respond(far, 1500);
                string answer;
                Assert.Equal(0, d.protocol.SendToCom('2', "MEAS?", out answer));
            }
        }

        [Fact]
        public void ReadCommMC5_WaitsForTheWholeBlock()
        {
            SerialPort far;
            using (Device d = Device.Silent(out far))
            using (far)
            {
                // Only 2 of the 5 header bytes are on the line when the read starts at about 100
                // ms; the other 3 arrive at about 400 ms. A true result with the full buffer shows
                // that readCommMC5 waits for the rest instead of returning the partial block.
                far.Write("*G");
                new Thread(() => { Thread.Sleep(400); far.Write(new byte[] { 0, 0, 6 }, 0, 3); }).Start();
                Thread.Sleep(100);
                byte[] buff = new byte[5];
                Assert.True(d.sc.readCommMC5(ref buff, 0, 5));
                Assert.Equal(new byte[] { (byte)'*', (byte)'G', 0, 0, 6 }, buff);
            }
        }

        [Fact]
        public void Adjustment_RangesLabCjOffsetsReadingsAndGeneralConfig()
        {
            using (Device d = new Device())
            {
                CalnoFenProtocol p = d.protocol;
                float a, b;
                // Alpha and beta are written for each range and then read back. Distinct values
                // per range show that the three ranges don't overwrite one another.
                Assert.Equal(0, p.WriteAjuste_mV(1.5f, -0.25f));
                Assert.Equal(0, p.WriteAjuste_R400(2.5f, 0.5f));
                Assert.Equal(0, p.WriteAjuste_R4K(0.75f, 3f));
                Assert.Equal(0, p.ReadAjuste_mV(out a, out b));
                Assert.Equal(new[] { 1.5f, -0.25f }, new[] { a, b });
                p.ReadAjuste_R400(out a, out b);
                Assert.Equal(new[] { 2.5f, 0.5f }, new[] { a, b });
                p.ReadAjuste_R4K(out a, out b);
                Assert.Equal(new[] { 0.75f, 3f }, new[] { a, b });

                Assert.Equal(0, p.WriteAjuste_Lab("Lab Norte", new DateTime(2021, 3, 15)));
                string lab;
                DateTime date;
                Assert.Equal(0, p.ReadAjuste_Lab(out lab, out date));
                Assert.Equal("Lab Norte", lab);
                Assert.Equal(new DateTime(2021, 3, 15), date);

                for (int i = 0; i < 8; i++)
                    p.WriteAjuste(BitConverter.GetBytes(0.125f * i), (byte)(0x30 + 4 * i), 4);
                for (int i = 0; i < 8; i++)
                {
                    byte[] data = new byte[4];
                    Assert.Equal(0, p.ReadAjuste(data, (byte)(0x30 + 4 * i), 4));
                    Assert.Equal(0.125f * i, BitConverter.ToSingle(data, 0));
                }

                RTMChannelConfig cfg = AppGlobal.Config.Channels[2];
                decimal reading;
                string resp;
                // Setting bit 4 of the channel config makes the device program report an electric
                // value, which is mV for channels up to 8. Channel 3's simulated input is 20 + 3,
                // so the reading is 23 and the text starts "CH03", "23.000", "mV".
                Assert.Equal(0, p.ReadChanel(cfg.Canal, cfg.Sensor, (byte)(cfg.Config | (1 << 4)), out reading, out resp, 10));
                Assert.Equal(23m, reading);
                Assert.Equal(new[] { "CH03", "23.000", "mV" }, resp.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Take(3));

                string temperature;
                Assert.Equal(0, p.ReadTemperature(out temperature));
                Assert.StartsWith("Internal Temperature 23.5", temperature);

                RTMGeneralConfig changed = new RTMGeneralConfig(0x25, -2, 21.5f);
                // The finally block puts back the device program's starting config, which
                // Startup_ReadsTheGeneralConfig expects whatever order the tests run in.
                try
                {
                    Assert.Equal(0, p.WriteAndCheckGeneralConf(changed));
                    RTMGeneralConfig gc;
                    p.ReadGeneralConf(out gc);
                    Assert.Equal(changed, gc);
                }
                finally
                {
                    p.WriteGeneralConf(new RTMGeneralConfig(0, 3, 0f));
                }
            }
        }

        [Fact]
        public void Configuration_WriteConfigIsReadBack_AndAMissingRecordKeepsTheStoredOne()
        {
            using (Device d = new Device())
            {
                // Records i = 1..8 get serial 100 + i, R0 100 + i, A 0.5 * i and B -0.25 * i.
                List<CJProperty> cjs = Enumerable.Range(1, 8).Select(i => new CJProperty(i, (ushort)(100 + i), 100f + i, 0.5f * i, -0.25f * i)).ToList();
                Assert.Equal(0, d.protocol.WriteConfig(123456, 1, cjs));
                // In the second write, record 5 is null and record 3 is replaced. The asserts
                // below show that a null record leaves the stored one in place: record 5 still
                // reads A 2.5, B -1.25 and R0 105 from the first write.
                cjs[4] = null;
                cjs[2] = new CJProperty(3, 999, 1f, 2f, 3f);
                Assert.Equal(0, d.protocol.WriteConfig(654321, 0, cjs));

                uint serial;
                byte gb;
                string x0, x1, x2, x3;
                List<CJProperty> read = new List<CJProperty>();
                Assert.Equal(0, d.protocol.ReadConfig(out serial, out gb, out x0, out x1, out x2, out x3, read));
                Assert.Equal(654321u, serial);
                Assert.Equal(0, gb);
                Assert.Equal("RTM device stand-in", x0);
                // The second identification line carries the serial number written at 558, so
                // ReadConfig's text fields reflect the device's current memory.
                Assert.Equal("S/N: 654321", x1);
                Assert.NotEmpty(x2);
                Assert.NotEmpty(x3);
                Assert.Equal(8, read.Count);
                Assert.Equal(new ushort[] { 101, 102, 999, 104, 105, 106, 107, 108 }, read.Select(c => c.SerialNumber));
                Assert.Equal(new[] { 3, 2.5f, -1.25f }, new[] { read[2].B, read[4].A, read[4].B });
                Assert.Equal(105f, read[4].R0);
            }
        }

        [Fact]
        public void Test_ChannelsAreTaggedExternalPortsAnswerSpecialSensorsRoundTrip()
        {
            using (Device d = new Device())
            {
                CalnoFenProtocol p = d.protocol;
                // Indexes 0, 9 and 17 give CH01, CH10 and CH18. Each simulated input is 21 +
                // index, and the fifth field of the reading is the internal temperature 23.5.
                foreach (int channel in new[] { 0, 9, 17 })
                {
                    RTMChannelConfig c = AppGlobal.Config.Channels[channel];
                    decimal reading;
                    string data;
                    Assert.Equal(0, p.ReadChanel(c.Canal, c.Sensor, c.Config, out reading, out data, 10));
                    string[] swi = data.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    Assert.Equal(channel, int.Parse(swi[0].Substring(2)) - 1);
                    Assert.Equal(21m + channel, decimal.Parse(swi[1], System.Globalization.CultureInfo.InvariantCulture));
                    Assert.Equal("23.5", swi[4]);
                }

                string answer;
                // External port '1' echoes what it is sent, so the answer equals the request.
                Assert.Equal(0, p.SendToCom('1', "*IDN?", out answer));
                Assert.Equal("*IDN?", answer);

                CalnoFenSpecialSensorConfig s = new CalnoFenSpecialSensorConfig
                {
                    Manufacturer = "Maker", DeviceId = "SP-100", SerialNumber = 4321, TypeSPRT = 2,
                    LimitH = 420f, LimitL = -200f, R01 = 100.01f, an = 1e-4f, bn = -2e-5f, ap = 3e-4f, bp = 4e-5f, cp = -5e-6f, dp = 6e-7f
                };
                // Slot 7 is written with all thirteen fields and read back. The comparison covers
                // every field, so a field dropped or misplaced in either direction fails.
                Assert.Equal(0, p.WriteSpecialSensorConf(7, s));
                CalnoFenSpecialSensorConfig r;
                Assert.Equal(0, p.ReadSpecialSensorConf(7, out r));
                Assert.Equal(new object[] { "Maker", "SP-100", 4321u, (byte)2, 420f, -200f, 100.01f, 1e-4f, -2e-5f, 3e-4f, 4e-5f, -5e-6f, 6e-7f },
                    new object[] { r.Manufacturer, r.DeviceId, r.SerialNumber, r.TypeSPRT, r.LimitH, r.LimitL, r.R01, r.an, r.bn, r.ap, r.bp, r.cp, r.dp });

                decimal v;
                string resp;
                // Channel "19" lies past the last channel, 18, and gives code 8, "Unknown
                // Channel".
                int res = p.ReadChanel("19", 4, 0, out v, out resp, 10);
                Assert.Equal(8, res);
                Assert.Equal("Unknown Channel", CalnoFenErrorCodes.GetErrorMsg(res));
            }
        }
    }
}
