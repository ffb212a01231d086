using System.Buffers.Binary;
using System.IO.Hashing;

namespace Quaberex.ControllerService.Runtime.Hid;

public static class DualSenseExperimentalReports
{
    private const int BluetoothOutputReportLength = 78;
    private const byte BluetoothOutputReportId = 0x31;
    private const byte BluetoothOutputTag = 0x10;
    private const byte BluetoothOutputCrcSeed = 0xA2;

    /// <summary>
    /// Output report 0x31 with sequence 0 and no feature flag set. The last four bytes are the
    /// CRC-32 of the seed byte 0xA2 followed by every byte before them, little-endian.
    /// </summary>
    public static byte[] BuildInitialBluetoothOutputReport()
    {
        var report = new byte[BluetoothOutputReportLength];
        report[0] = BluetoothOutputReportId;
        // Byte 1 holds the sequence number in its high nibble; the first report uses 0.
        report[1] = 0x00;
        report[2] = BluetoothOutputTag;

        var crcOffset = BluetoothOutputReportLength - 4;
        var crc = new Crc32();
        crc.Append([BluetoothOutputCrcSeed]);
        crc.Append(report.AsSpan(0, crcOffset));
        BinaryPrimitives.WriteUInt32LittleEndian(report.AsSpan(crcOffset), crc.GetCurrentHashAsUInt32());
        return report;
    }
}
