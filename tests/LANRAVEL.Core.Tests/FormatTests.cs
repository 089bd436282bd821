/*
 * Checks the formats LANRAVEL.Core builds without a device: S-record lines from SrecFormatter,
 * packets from the running-device encoders and change reports from Defaults. Record shows the call
 * order the formatter takes, command, address and then data, into a buffer sized by MaxLength for
 * the data length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANRAVEL.Core;
using Xunit;

namespace LANRAVEL.Core.Tests
{
    public class FormatTests
    {
        private static string Record(char command, uint address, params byte[] data)
        {
            var formatter = new SrecFormatter(new char[SrecFormatter.MaxLength(data.Length)]);
            formatter.SetCommand(command);
            formatter.AppendAddress(address);
            formatter.AppendData(data);
            return formatter.ToStringAndClear();
        }

        [Fact]
        public void SrecRecordsCarryLengthAddressDataAndOnesComplementChecksum()
        {
            // Count 05 covers two address bytes, two data bytes and the checksum; 05+00+00+01+02 =
            // 08, whose ones' complement is F7.
            Assert.Equal("S10500000102F7\r\n", Record('1', 0, 0x01, 0x02));
            // S3 carries a four-byte address: 07+02+00+00+80+AA+55 = 0x188, low byte 88,
            // complement 77.
            Assert.Equal("S30702000080AA5577\r\n", Record('3', 0x0200_0080, 0xAA, 0x55));
            // With no data, 03+00+02 = 05 gives FA.
            Assert.Equal("S5030002FA\r\n", Record('5', 2));
        }

        [Fact]
        public void SrecAddressLengthPicksTheSmallestRecordType()
        {
            Assert.Equal(2, SrecFormatter.AddressLength(0));
            Assert.Equal(2, SrecFormatter.AddressLength(0xFFFF));
            Assert.Equal(3, SrecFormatter.AddressLength(0x1_0000));
            Assert.Equal(4, SrecFormatter.AddressLength(0x0200_0000));
        }

        [Fact]
        public void PacketsStartWithTypeAndLittleEndianId()
        {
            // Type 0 reads and type 1 writes, and the id follows low byte first, so DefaultsV1 is
            // 0x100, Networking + 5 is 0x205 followed by the value 9, and Version is 0xFF00.
            Assert.Equal(new byte[] { 0, 0x00, 0x01 }, RunningDevicePort.GetDataEncoder(DataId.DefaultsV1));
            Assert.Equal(new byte[] { 1, 0x05, 0x02, 9 }, RunningDevicePort.SetDataByteEncoder(DataId.Networking + 5, 9));
            Assert.Equal(new byte[] { 1, 0x00, 0xFF }, RunningDevicePort.SetDataBulkEncoder(DataId.Version));
            Assert.Equal(0x146, (int)DataId.GPI5Decoder);
        }

        [Fact]
        public void DefaultsReportChangedIndicesOnReceiveAndChangedRangesOnSet()
        {
            var received = new List<int[]>();
            var sent = new List<(Range[] Ranges, byte[] Data)>();
            // The first callback collects changed indices from Receive, the second the ranges and
            // the whole image from Set.
            var defaults = new Defaults(indices => received.Add(indices.ToArray()), (ranges, data) => sent.Add((ranges.ToArray(), data.ToArray())));

            defaults.Receive(0, new byte[Defaults.LENGTH]);
            Assert.True(defaults.IsValid);

            var update = new byte[] { 0, 7, 7, 0 };
            // received[0] came from the all-zero block; this writes 0,7,7,0 at 10..13, and only 11
            // and 12 change.
            defaults.Receive(10, update);
            Assert.Equal(new[] { 11, 12 }, received[1]);

            // Writing 7,9,9 from 11 sends only 12..13, because 11 already holds 7; data is indexed
            // by absolute offset, and the local byte 12 still reads 7 after Set.
            defaults.Set(11, 7, 9, 9);
            var (ranges, data) = Assert.Single(sent);
            var range = Assert.Single(ranges);
            Assert.Equal((12, 2), range.GetOffsetAndLength(Defaults.LENGTH));
            Assert.Equal(new byte[] { 9, 9 }, data[12..14]);
            Assert.Equal(7, defaults[12]);
        }
    }
}
