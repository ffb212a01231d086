using System.Buffers.Binary;
using System.IO.Hashing;
using Quaberex.ControllerService.Runtime.Hid;

namespace Quaberex.ControllerService.Tests;

public class DualSenseExperimentalReportsTests
{
    [Fact]
    public void InitialBluetoothOutputReportCarriesIdTagAndSeededCrc()
    {
        var report = DualSenseExperimentalReports.BuildInitialBluetoothOutputReport();

        Assert.Equal(78, report.Length);
        Assert.Equal(new byte[] { 0x31, 0x00, 0x10 }, report[..3]);
        Assert.All(report[3..74], value => Assert.Equal(0, value));
        var expected = Crc32.HashToUInt32([0xA2, .. report[..74]]);
        Assert.Equal(expected, BinaryPrimitives.ReadUInt32LittleEndian(report.AsSpan(74)));
    }
}
