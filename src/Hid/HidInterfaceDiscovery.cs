/*
 * Finds HID interfaces on Windows through SetupAPI, keeps only those whose device path the
 * controller discovery marks as Sony, and describes or traces them. Each public call enumerates
 * device paths afresh, and CreateInfo turns each path into a HidInterfaceInfo, keyed by an id
 * built from vendor, product and a hash of the path, with capabilities from hid.dll. A trace opens
 * one interface for overlapped reads, gathers raw input reports for a bounded time, and
 * AnalyzeTrace scores every byte offset as a possible packed touch coordinate. The ranked
 * candidates are anonymous objects, and CandidateScore and BestOffset read them back by
 * reflection.
 */
using System.ComponentModel;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Quaberex.ControllerService.Runtime.Discovery;
using Microsoft.Win32.SafeHandles;

namespace Quaberex.ControllerService.Runtime.Hid;

/// <summary>
/// Holds no instance state, so each call queries the OS again and indices can shift between calls
/// if devices come or go.
/// </summary>
public sealed class HidInterfaceDiscovery
{
    /// <summary>
    /// SetupAPI flags: list only devices that are present, and enumerate them by device interface.
    /// </summary>
    private const int DigcfPresent = 0x00000002;
    private const int DigcfDeviceInterface = 0x00000010;
    /// <summary>
    /// Access, share and creation values for CreateFileW; the overlapped flag lets the handle back
    /// a FileStream opened with isAsync true.
    /// </summary>
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareRead = 0x00000001;
    private const uint FileShareWrite = 0x00000002;
    private const uint OpenExisting = 3;
    private const uint FileFlagOverlapped = 0x40000000;

    [DllImport("hid.dll")]
    private static extern void HidD_GetHidGuid(out Guid hidGuid);

    [DllImport("hid.dll", SetLastError = true)]
    private static extern bool HidD_GetPreparsedData(SafeFileHandle hidDeviceObject, out IntPtr preparsedData);

    [DllImport("hid.dll", SetLastError = true)]
    private static extern bool HidD_FreePreparsedData(IntPtr preparsedData);

    [DllImport("hid.dll")]
    private static extern int HidP_GetCaps(IntPtr preparsedData, out HidpCaps capabilities);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(SafeHandle deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid, uint memberIndex, ref SpDeviceInterfaceData deviceInterfaceData);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(SafeHandle deviceInfoSet, ref SpDeviceInterfaceData deviceInterfaceData, IntPtr deviceInterfaceDetailData, uint deviceInterfaceDetailDataSize, out uint requiredSize, IntPtr deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    /// <summary>
    /// Unlike the other queries, this one also tries a short read on each interface, so it can
    /// block for up to 250 ms per interface.
    /// </summary>
    public IReadOnlyList<HidInterfaceInfo> Interfaces() => EnumerateInterfaces(probeRead: true);

    /// <summary>
    /// Select is lazy, so caps are read only up to the first id match; when nothing matches,
    /// FirstOrDefault yields a default tuple whose Info is null.
    /// </summary>
    public HidInterfaceInfo? FindInterface(string interfaceId) => EnumerateInterfacePaths()
        .Select((item, index) => CreateInfo(item.Path, index, probeRead: false))
        .FirstOrDefault(item => string.Equals(item.Info.Id, interfaceId, StringComparison.OrdinalIgnoreCase))
        .Info;

    /// <summary>
    /// A null or blank id returns every interface; otherwise the matches, compared without regard
    /// to case, usually zero or one.
    /// </summary>
    public IReadOnlyList<HidInterfaceInfo> Caps(string? interfaceId)
    {
        var interfaces = EnumerateInterfaces(probeRead: false);
        return string.IsNullOrWhiteSpace(interfaceId)
            ? interfaces
            : interfaces.Where(item => string.Equals(item.Id, interfaceId, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    /// <summary>
    /// The interface index is the position in the current enumeration, so it matches the indices
    /// that Interfaces reports only while the device set is unchanged.
    /// </summary>
    public async Task<HidInterfaceTraceResult> TraceAsync(string interfaceId, int durationMs, CancellationToken cancellationToken)
    {
        var target = EnumerateInterfacePaths()
            .Select((item, index) => CreateInfo(item.Path, index, probeRead: false))
            .FirstOrDefault(item => string.Equals(item.Info.Id, interfaceId, StringComparison.OrdinalIgnoreCase));
        // A default tuple from FirstOrDefault has a null Path, which is how a missing id is
        // detected here.
        if (string.IsNullOrWhiteSpace(target.Path))
        {
            throw new InvalidOperationException($"Interface HID nao encontrada: {interfaceId}.");
        }

        return await TracePathAsync(target.Info, target.Path, durationMs, cancellationToken);
    }

    /// <summary>
    /// Traces every interface at once; each failure becomes a result with a Warning, so one bad
    /// interface does not fault Task.WhenAll.
    /// </summary>
    public async Task<object> TraceAllAsync(int durationMs, CancellationToken cancellationToken)
    {
        var pairs = EnumerateInterfacePaths()
            .Select((item, index) => CreateInfo(item.Path, index, probeRead: false))
            .ToArray();
        var traces = await Task.WhenAll(pairs.Select(item => TracePathQuietlyAsync(item.Info, item.Path, durationMs, cancellationToken)));
        // Ranks traces by the score of their top candidate, since each candidate list is already
        // sorted with the best first.
        var best = traces
            .Where(trace => trace.ContainsTouchpadCandidate)
            .OrderByDescending(trace => CandidateScore(trace.TouchpadCandidateOffsets))
            .FirstOrDefault();

        return new
        {
            interfaces = traces,
            bestTouchpadCandidate = best?.InterfaceId,
            bestCandidateOffset = BestOffset(best?.TouchpadCandidateOffsets),
            confidence = best is null ? "none" : Confidence(CandidateScore(best.TouchpadCandidateOffsets))
        };
    }

    /// <summary>
    /// Materialises the list so each path is opened and probed exactly once per call.
    /// </summary>
    private IReadOnlyList<HidInterfaceInfo> EnumerateInterfaces(bool probeRead) =>
        EnumerateInterfacePaths()
            .Select((item, index) => CreateInfo(item.Path, index, probeRead).Info)
            .ToArray();

    private static async Task<HidInterfaceTraceResult> TracePathQuietlyAsync(HidInterfaceInfo info, string path, int durationMs, CancellationToken cancellationToken)
    {
        try
        {
            return await TracePathAsync(info, path, durationMs, cancellationToken);
        }
        catch (Exception ex)
        {
            return new HidInterfaceTraceResult
            {
                InterfaceId = info.Id,
                InputReportByteLength = info.InputReportByteLength,
                Warning = ex.Message
            };
        }
    }

    /// <summary>
    /// Reads raw reports from one interface until the clamped duration passes or the caller
    /// cancels, then analyses what was gathered.
    /// </summary>
    private static async Task<HidInterfaceTraceResult> TracePathAsync(HidInterfaceInfo info, string path, int durationMs, CancellationToken cancellationToken)
    {
        // Zero or negative means the default of 3000 ms; the result stays within 250 to 10000 ms,
        // so 50000 becomes 10000.
        var clampedDuration = Math.Clamp(durationMs <= 0 ? 3000 : durationMs, 250, 10000);
        using var handle = CreateFileW(path, GenericRead, FileShareRead | FileShareWrite, IntPtr.Zero, OpenExisting, FileFlagOverlapped, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Nao foi possivel abrir interface HID para trace.");
        }

        // Unknown report length falls back to 1024; the buffer is kept between 32 and 4096 bytes.
        var inputLength = Math.Clamp(info.InputReportByteLength ?? 1024, 32, 4096);
        var samples = new List<byte[]>();
        using var stream = new FileStream(handle, FileAccess.Read, inputLength, isAsync: true);
        // Linked so that either the caller's token or the time limit ends the loop.
        using var traceCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        traceCts.CancelAfter(clampedDuration);

        try
        {
            var buffer = new byte[inputLength];
            while (!traceCts.IsCancellationRequested)
            {
                // When the timer fires, this read throws OperationCanceledException, which the
                // empty catch below turns into a normal end of trace.
                var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), traceCts.Token);
                if (read <= 0)
                {
                    continue;
                }

                // Copied because the buffer is reused for the next read.
                samples.Add(buffer.AsSpan(0, read).ToArray());
            }
        }
        catch (OperationCanceledException)
        {
        }

        // Runs on whatever was collected before cancellation, which may be nothing.
        return AnalyzeTrace(info, samples);
    }

    /// <summary>
    /// Summarises the samples: per-offset change counts and min/max values, the report ids and
    /// lengths seen, and up to eight ranked touchpad candidates.
    /// </summary>
    private static HidInterfaceTraceResult AnalyzeTrace(HidInterfaceInfo info, IReadOnlyList<byte[]> samples)
    {
        if (samples.Count == 0)
        {
            return new HidInterfaceTraceResult
            {
                InterfaceId = info.Id,
                InputReportByteLength = info.InputReportByteLength,
                Warning = "No reports read during trace."
            };
        }

        // Uses the longest report, so shorter reports leave their tail offsets untouched.
        var length = samples.Max(sample => sample.Length);
        var changes = new int[length];
        // Min starts at 255 and max at 0 so the first value seen at an offset sets both.
        var min = Enumerable.Repeat(255, length).ToArray();
        var max = new int[length];
        for (var index = 0; index < samples.Count; index++)
        {
            var current = samples[index];
            for (var offset = 0; offset < current.Length; offset++)
            {
                var value = current[offset];
                min[offset] = Math.Min(min[offset], value);
                max[offset] = Math.Max(max[offset], value);
                // A change is counted only when the previous sample also reaches this offset and
                // differs there; the first sample never counts.
                if (index > 0 && offset < samples[index - 1].Length && samples[index - 1][offset] != value)
                {
                    changes[offset]++;
                }
            }
        }

        // Candidates become anonymous objects, which is why scores are later read back by
        // reflection.
        var candidates = CandidateOffsets(samples)
            .OrderByDescending(candidate => candidate.Score)
            .Take(8)
            .Select(candidate => new
            {
                offset = candidate.Offset,
                score = candidate.Score,
                xMin = candidate.XMin,
                xMax = candidate.XMax,
                yMin = candidate.YMin,
                yMax = candidate.YMax,
                activeFrames = candidate.ActiveFrames
            })
            .ToArray<object>();
        // The list is sorted descending, so this is the best score; 40 or more marks the interface
        // as holding a touchpad candidate.
        var score = CandidateScore(candidates);

        return new HidInterfaceTraceResult
        {
            InterfaceId = info.Id,
            Samples = samples.Count,
            InputReportByteLength = info.InputReportByteLength,
            ReportIdsSeen = samples
                .Select(sample => sample.Length == 0 ? "" : $"0x{sample[0]:X2}")
                .Where(value => value.Length > 0)
                .Distinct()
                .ToArray(),
            ReportLengthsSeen = samples.Select(sample => sample.Length).Distinct().OrderBy(value => value).ToArray(),
            ChangedByteCounts = Enumerable.Range(0, length).ToDictionary(index => index.ToString(), index => changes[index]),
            MostChangedBytes = Enumerable.Range(0, length)
                .OrderByDescending(index => changes[index])
                .ThenBy(index => index)
                .Take(12)
                .Select(index => new
                {
                    offset = index,
                    changedCount = changes[index],
                    min = min[index],
                    max = max[index]
                })
                .ToArray<object>(),
            TouchpadCandidateOffsets = candidates,
            ContainsTouchpadCandidate = score >= 40,
            Warning = score >= 40 ? null : "No plausible touchpad candidate in this interface trace."
        };
    }

    /// <summary>
    /// Tries every offset where four bytes fit in the shortest report and yields one scored
    /// candidate for each offset with enough valid contacts.
    /// </summary>
    private static IEnumerable<TouchpadCandidate> CandidateOffsets(IReadOnlyList<byte[]> samples)
    {
        var length = samples.Min(sample => sample.Length);
        for (var offset = 0; offset <= length - 4; offset++)
        {
            var xs = new List<int>();
            var ys = new List<int>();
            foreach (var sample in samples)
            {
                var contact = DecodeContact(sample, offset);
                if (!contact.Valid)
                {
                    continue;
                }

                xs.Add(contact.X);
                ys.Add(contact.Y);
            }

            // Needs at least three valid frames, or an eighth of all samples if more: 100 samples
            // need 12.
            if (xs.Count < Math.Max(3, samples.Count / 8))
            {
                continue;
            }

            var xMin = xs.Min();
            var xMax = xs.Max();
            var yMin = ys.Min();
            var yMax = ys.Max();
            var xRange = xMax - xMin;
            var yRange = yMax - yMin;
            // Example: x range 400, y range 300 and 60 frames give 20 + 15 + 5 = 40; frames stop
            // adding after 120.
            var score = xRange / 20 + yRange / 20 + Math.Min(xs.Count, 120) / 12;
            // A contact that barely moves on either axis scores 0 but is still yielded.
            if (xRange < 12 || yRange < 12)
            {
                score = 0;
            }

            yield return new TouchpadCandidate(offset, score, xs.Count, xMin, xMax, yMin, yMax);
        }
    }

    /// <summary>
    /// Reads a contact from four bytes: a flag byte, then a 12-bit x and a 12-bit y packed into
    /// three bytes.
    /// </summary>
    private static DecodedTouchContact DecodeContact(byte[] report, int offset)
    {
        // Too short or a negative offset yields default, whose Valid is false.
        if (offset < 0 || report.Length < offset + 4)
        {
            return default;
        }

        // The contact is active when the top bit of the flag byte is clear.
        var active = (report[offset] & 0x80) == 0;
        // X takes the low byte plus the low nibble of the middle byte as bits 8 to 11.
        var x = report[offset + 1] | ((report[offset + 2] & 0x0F) << 8);
        // Y takes the high nibble of the middle byte as its low bits and the last byte as bits 4
        // to 11; bytes 0x34, 0x12, 0x56 give x 564 and y 1377.
        var y = ((report[offset + 2] & 0xF0) >> 4) | (report[offset + 3] << 4);
        // Valid only when active with x in 0..1919 and y in 0..1079, so the example above is
        // rejected for its y.
        return new DecodedTouchContact(active && x is >= 0 and <= 1919 && y is >= 0 and <= 1079, x, y);
    }

    private readonly record struct InterfacePath(string Path);

    /// <summary>
    /// Nullable fields let a failed open or caps query come back as an all-null snapshot rather
    /// than zeros.
    /// </summary>
    private sealed class HidCapsSnapshot
    {
        public ushort? Usage { get; init; }
        public ushort? UsagePage { get; init; }
        public int? InputReportByteLength { get; init; }
        public int? OutputReportByteLength { get; init; }
        public int? FeatureReportByteLength { get; init; }
        public int? NumberInputButtonCaps { get; init; }
        public int? NumberInputValueCaps { get; init; }
        public int? NumberOutputButtonCaps { get; init; }
        public int? NumberOutputValueCaps { get; init; }
        public int? NumberFeatureButtonCaps { get; init; }
        public int? NumberFeatureValueCaps { get; init; }
    }

    /// <summary>
    /// Default, with CanRead false and all else null, stands for a probe that was not run.
    /// </summary>
    private readonly record struct ReadProbe(bool CanRead, string? ReportId, int? ReportLength, string? Error);

    /// <summary>
    /// Score and ActiveFrames come from CandidateOffsets; the min/max fields hold the decoded
    /// coordinate bounds over valid frames.
    /// </summary>
    private readonly record struct TouchpadCandidate(int Offset, int Score, int ActiveFrames, int XMin, int XMax, int YMin, int YMax);

    private readonly record struct DecodedTouchContact(bool Valid, int X, int Y);

    /// <summary>
    /// Owns a SetupAPI device information set and destroys it when disposed.
    /// </summary>
    private sealed class SetupDiHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SetupDiHandle(IntPtr preexistingHandle, bool ownsHandle) : base(ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        protected override bool ReleaseHandle()
        {
            // Zero and -1 count as already released, so the destroy call is made only for a real
            // set.
            return handle == IntPtr.Zero || handle == InvalidHandleValue || HidInterfaceDiscovery.SetupDiDestroyDeviceInfoList(handle);
        }
    }

    private static readonly IntPtr InvalidHandleValue = new(-1);

    /// <summary>
    /// Sequential layout matches the native interface data struct; CbSize must be set to its
    /// marshalled size before enumeration.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SpDeviceInterfaceData
    {
        public int CbSize;
        public Guid InterfaceClassGuid;
        public int Flags;
        public IntPtr Reserved;
    }

    /// <summary>
    /// Fields must stay in this order and size to match the native caps struct that HidP_GetCaps
    /// fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HidpCaps
    {
        public ushort Usage;
        public ushort UsagePage;
        public ushort InputReportByteLength;
        public ushort OutputReportByteLength;
        public ushort FeatureReportByteLength;

        /// <summary>
        /// Reserved padding of 17 ushorts keeps the count fields at their native offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        public ushort[] Reserved;

        public ushort NumberLinkCollectionNodes;
        public ushort NumberInputButtonCaps;
        public ushort NumberInputValueCaps;
        public ushort NumberInputDataIndices;
        public ushort NumberOutputButtonCaps;
        public ushort NumberOutputValueCaps;
        public ushort NumberOutputDataIndices;
        public ushort NumberFeatureButtonCaps;
        public ushort NumberFeatureValueCaps;
        public ushort NumberFeatureDataIndices;
    }

    /// <summary>
    /// Returns the paths of present HID interfaces that discovery flags as Sony; on other systems
    /// it returns an empty list.
    /// </summary>
    private IReadOnlyList<InterfacePath> EnumerateInterfacePaths()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<InterfacePath>();
        }

        HidD_GetHidGuid(out var classGuid);
        // The handle class frees the device set on every exit, including the throws below.
        using var deviceInfoSet = new SetupDiHandle(SetupDiGetClassDevs(ref classGuid, IntPtr.Zero, IntPtr.Zero, DigcfPresent | DigcfDeviceInterface), ownsHandle: true);
        if (deviceInfoSet.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "SetupDiGetClassDevs failed.");
        }

        var paths = new List<InterfacePath>();
        for (uint memberIndex = 0; ; memberIndex++)
        {
            // Set fresh on each pass, as the enumeration call reads CbSize.
            var interfaceData = new SpDeviceInterfaceData { CbSize = Marshal.SizeOf<SpDeviceInterfaceData>() };
            if (!SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref classGuid, memberIndex, ref interfaceData))
            {
                var error = Marshal.GetLastWin32Error();
                // Error 259 ends the loop as the end of the list; any other failure throws.
                if (error == 259)
                {
                    break;
                }

                throw new Win32Exception(error, "SetupDiEnumDeviceInterfaces failed.");
            }

            var path = ReadDevicePath(deviceInfoSet, interfaceData);
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            // Paths that discovery cannot parse or that are not flagged Sony are skipped without
            // error.
            var info = ControllerDeviceDiscovery.FromDevicePath(path, IsVerboseDebugEnabled());
            if (info is not null && info.IsSony)
            {
                paths.Add(new InterfacePath(path));
            }
        }

        return paths.ToArray();
    }

    /// <summary>
    /// Builds the public info for one path and returns it with the raw path, which traces need to
    /// open the device.
    /// </summary>
    private static (HidInterfaceInfo Info, string Path) CreateInfo(string path, int index, bool probeRead)
    {
        // Throws for a path without vendor and product, though enumeration has already dropped
        // those.
        var info = ControllerDeviceDiscovery.FromDevicePath(path, IsVerboseDebugEnabled())
            ?? throw new InvalidOperationException("Device path sem VID/PID.");
        // The first eight hex characters of the hash go into the id, so the id is stable across
        // runs for the same path.
        var hash = HashDevicePath(path);
        var caps = ReadCaps(path);
        // Without a probe the ReadProbe default leaves the read fields false or null.
        var readProbe = probeRead ? ProbeRead(path, caps.InputReportByteLength) : default;
        var interfaceInfo = new HidInterfaceInfo
        {
            Id = $"sony-{info.VendorId.ToLowerInvariant()}-{info.ProductId.ToLowerInvariant()}-{hash[..8]}",
            VendorId = info.VendorId,
            ProductId = info.ProductId,
            Manufacturer = info.Manufacturer,
            ProductName = info.ProductName,
            ControllerType = info.ControllerType,
            Transport = info.Transport,
            DevicePathHash = hash,
            DevicePathForDebug = IsVerboseDebugEnabled() ? path : null,
            InterfaceIndex = index,
            UsagePage = caps.UsagePage is null ? null : $"0x{caps.UsagePage.Value:X2}",
            Usage = caps.Usage is null ? null : $"0x{caps.Usage.Value:X2}",
            InputReportByteLength = caps.InputReportByteLength,
            OutputReportByteLength = caps.OutputReportByteLength,
            FeatureReportByteLength = caps.FeatureReportByteLength,
            NumberInputButtonCaps = caps.NumberInputButtonCaps,
            NumberInputValueCaps = caps.NumberInputValueCaps,
            NumberOutputButtonCaps = caps.NumberOutputButtonCaps,
            NumberOutputValueCaps = caps.NumberOutputValueCaps,
            NumberFeatureButtonCaps = caps.NumberFeatureButtonCaps,
            NumberFeatureValueCaps = caps.NumberFeatureValueCaps,
            CanOpenRead = CanOpen(path, GenericRead),
            CanOpenWrite = CanOpen(path, GenericWrite),
            CanReadReports = readProbe.CanRead,
            LastReportId = readProbe.ReportId,
            LastReportLength = readProbe.ReportLength,
            LastReadError = readProbe.Error
        };

        return (interfaceInfo, path);
    }

    /// <summary>
    /// Reads HID capabilities; any failure at open, preparsed data or caps returns an empty
    /// snapshot.
    /// </summary>
    private static HidCapsSnapshot ReadCaps(string path)
    {
        // Opens with no read or write access, which is enough to query attributes and works where
        // a read open may not.
        using var handle = CreateFileW(path, 0, FileShareRead | FileShareWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            return new HidCapsSnapshot();
        }

        if (!HidD_GetPreparsedData(handle, out var preparsedData))
        {
            return new HidCapsSnapshot();
        }

        try
        {
            // A negative status from HidP_GetCaps counts as failure.
            if (HidP_GetCaps(preparsedData, out var caps) < 0)
            {
                return new HidCapsSnapshot();
            }

            return new HidCapsSnapshot
            {
                Usage = caps.Usage,
                UsagePage = caps.UsagePage,
                InputReportByteLength = caps.InputReportByteLength,
                OutputReportByteLength = caps.OutputReportByteLength,
                FeatureReportByteLength = caps.FeatureReportByteLength,
                NumberInputButtonCaps = caps.NumberInputButtonCaps,
                NumberInputValueCaps = caps.NumberInputValueCaps,
                NumberOutputButtonCaps = caps.NumberOutputButtonCaps,
                NumberOutputValueCaps = caps.NumberOutputValueCaps,
                NumberFeatureButtonCaps = caps.NumberFeatureButtonCaps,
                NumberFeatureValueCaps = caps.NumberFeatureValueCaps
            };
        }
        finally
        {
            // Runs on every exit once preparsed data was obtained, including the early return
            // above.
            HidD_FreePreparsedData(preparsedData);
        }
    }

    /// <summary>
    /// Tries one read with a 250 ms limit and reports the first byte and length, or the error text.
    /// </summary>
    private static ReadProbe ProbeRead(string path, int? inputReportByteLength)
    {
        try
        {
            using var handle = CreateFileW(path, GenericRead, FileShareRead | FileShareWrite, IntPtr.Zero, OpenExisting, FileFlagOverlapped, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                return new ReadProbe
                {
                    CanRead = false,
                    Error = new Win32Exception(Marshal.GetLastWin32Error()).Message
                };
            }

            var length = Math.Clamp(inputReportByteLength ?? 1024, 32, 4096);
            using var stream = new FileStream(handle, FileAccess.Read, length, isAsync: true);
            using var cts = new CancellationTokenSource(250);
            var buffer = new byte[length];
            // Blocks the calling thread on the async read until data arrives or the token fires.
            var read = stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cts.Token).AsTask().GetAwaiter().GetResult();
            return read <= 0
                ? new ReadProbe { CanRead = false, Error = "Read returned 0 bytes." }
                : new ReadProbe { CanRead = true, ReportId = $"0x{buffer[0]:X2}", ReportLength = read };
        }
        catch (OperationCanceledException)
        {
            return new ReadProbe { CanRead = false, Error = "Read probe timed out." };
        }
        catch (Exception ex)
        {
            return new ReadProbe { CanRead = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Opens and at once closes the path; success only shows the access was granted at that moment.
    /// </summary>
    private static bool CanOpen(string path, uint access)
    {
        using var handle = CreateFileW(path, access, FileShareRead | FileShareWrite, IntPtr.Zero, OpenExisting, FileFlagOverlapped, IntPtr.Zero);
        return !handle.IsInvalid;
    }

    /// <summary>
    /// Returns the device path string for one interface, or null if its size or detail cannot be
    /// read.
    /// </summary>
    private static string? ReadDevicePath(SetupDiHandle deviceInfoSet, SpDeviceInterfaceData interfaceData)
    {
        // First call passes no buffer and is made only to learn requiredSize; its return value is
        // ignored.
        SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, out var requiredSize, IntPtr.Zero);
        if (requiredSize == 0)
        {
            return null;
        }

        var buffer = Marshal.AllocHGlobal((int)requiredSize);
        try
        {
            // The detail struct's size field must match the platform: 8 on 64-bit, 6 on 32-bit.
            Marshal.WriteInt32(buffer, IntPtr.Size == 8 ? 8 : 6);
            // The path string starts right after the four-byte size field.
            return SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, buffer, requiredSize, out _, IntPtr.Zero)
                ? Marshal.PtrToStringUni(buffer + 4)
                : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Reads "score" from the first candidate, which is the best since candidates are sorted
    /// descending; an empty list or missing property gives 0.
    /// </summary>
    private static int CandidateScore(object[] candidates)
    {
        if (candidates.Length == 0)
        {
            return 0;
        }

        var property = candidates[0].GetType().GetProperty("score");
        var value = property?.GetValue(candidates[0]);
        return value is int score ? score : 0;
    }

    /// <summary>
    /// Returns the offset of the first, best candidate, or null when there is none.
    /// </summary>
    private static int? BestOffset(object[]? candidates)
    {
        if (candidates is null || candidates.Length == 0)
        {
            return null;
        }

        var property = candidates[0].GetType().GetProperty("offset");
        var value = property?.GetValue(candidates[0]);
        return value is int offset ? offset : null;
    }

    /// <summary>
    /// Maps a top score to a label: 95 is high, 40 medium, 5 low, 0 none.
    /// </summary>
    private static string Confidence(int score) => score switch
    {
        >= 90 => "high",
        >= 40 => "medium",
        > 0 => "low",
        _ => "none"
    };

    /// <summary>
    /// Upper-cases the path first so paths that differ only in case hash alike; keeps 16 hex
    /// characters of the SHA-256.
    /// </summary>
    private static string HashDevicePath(string devicePath)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(devicePath.ToUpperInvariant()));
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Turned on when the variable is "1" or "true" in any case; any other value, or none, leaves
    /// it off.
    /// </summary>
    private static bool IsVerboseDebugEnabled()
    {
        var value = Environment.GetEnvironmentVariable("QUABEREX_CONTROLLER_DISCOVERY_DEBUG");
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }
}
