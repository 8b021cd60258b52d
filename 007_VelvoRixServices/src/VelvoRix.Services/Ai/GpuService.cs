using System.Runtime.InteropServices;

namespace VelvoRix.Services.Ai;

/// <summary>A graphics card that can take the model, as Windows lists it.</summary>
/// <param name="Name">What Windows calls the chip — matched against the backend's own name for it.</param>
/// <param name="OwnMemory">The chip's own memory, in bytes, as Windows counts it.</param>
public sealed record GpuCard(string Name, long OwnMemory)
{
    /// <summary>The chip's own memory in gigabytes — the scale the rules below are written in.</summary>
    public double OwnGb => OwnMemory / 1024.0 / 1024 / 1024;
}

/// <summary>Which card the model goes on.</summary>
public static partial class GpuRules
{
    /// <summary>Cards with less own memory than this are not taken.</summary>
    public const double MinGb = 3.5;

    /// <summary>A block of 256 MB, in bytes.</summary>
    public const long MaxBlock = 256L * 1024 * 1024;

    /// <summary>The card with the most own memory of those large enough, or null.</summary>
    public static GpuCard Fit(IEnumerable<GpuCard> cards) =>
        cards.Where(c => c.OwnGb >= MinGb).OrderByDescending(c => c.OwnMemory).FirstOrDefault();

    [System.Text.RegularExpressions.GeneratedRegex(@"^\s*(?<device>Vulkan\d+):\s*(?<name>.+?)\s*\(\d+ MiB")]
    private static partial System.Text.RegularExpressions.Regex DeviceLine();

    [System.Text.RegularExpressions.GeneratedRegex(@"\s+")]
    private static partial System.Text.RegularExpressions.Regex Spaces();

    /// <summary>Device for a chip Windows lists, from the lines the backend
    /// itself prints for a start, or null when that chip is not in the list now.</summary>
    public static string Device(IEnumerable<string> listed, GpuCard card)
    {
        var name = Plain(card.Name);
        foreach (var line in listed)
        {
            var match = DeviceLine().Match(line);
            if (match is not { Success: true }) continue;
            var found = Plain(match.Groups["name"].Value);
            if (found is not [_, ..] || !(found.Contains(name, StringComparison.Ordinal)
                || name.Contains(found, StringComparison.Ordinal))) continue;
            return match.Groups["device"].Value;
        }
        return null;
    }

    private static string Plain(string name) =>
        Spaces().Replace(name.Replace("(R)", "").Replace("(TM)", ""), " ").Trim().ToLowerInvariant();
}

/// <summary>The graphics cards Windows lists, leaving out software adapters and
/// Microsoft's own display adapters.</summary>
/// <remarks>Read through DXGI: the figure is what Windows reports as the
/// adapter's dedicated video memory.</remarks>
public sealed class GpuService
{
    private readonly Lazy<IReadOnlyList<GpuCard>> _cards;

    public GpuService() : this(Cards) { }

    /// <summary>Takes the card list from the given source, read once on first use.</summary>
    internal GpuService(Func<IReadOnlyList<GpuCard>> cards) => _cards = new(cards);

    /// <summary>Every card worth reporting, in the order Windows lists them.</summary>
    public IReadOnlyList<GpuCard> All => _cards.Value;

    /// <summary>The best-fitting card, or null when there is none.</summary>
    public GpuCard Card => GpuRules.Fit(All);

    private static IReadOnlyList<GpuCard> Cards()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var result = new List<GpuCard>();
        try
        {
            var iid = typeof(IDXGIFactory1).GUID;
            if (CreateDXGIFactory1(ref iid, out var factory) != 0) return result;
            for (uint index = 0; factory.EnumAdapters1(index, out var adapter) == 0; index++)
            {
                if (adapter.GetDesc1(out var d) == 0
                    && (d.Flags & SoftwareAdapter) == 0 && d.VendorId != MicrosoftVendor)
                    result.Add(new(d.Description.Trim(), (long)d.DedicatedVideoMemory));
                Marshal.ReleaseComObject(adapter);
            }
            Marshal.ReleaseComObject(factory);
        }
        catch (Exception ex) when (ex is COMException or DllNotFoundException
            or EntryPointNotFoundException or InvalidCastException) { }
        return result;
    }

    // DXGI_ADAPTER_DESC1, as dxgi.h lays it out.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AdapterDesc1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }

    /// <remarks>DXGI_ADAPTER_FLAG_SOFTWARE: a software adapter, not a card.</remarks>
    private const uint SoftwareAdapter = 2;

    /// <remarks>Microsoft's own vendor ID, used by its basic display and render adapters.</remarks>
    private const uint MicrosoftVendor = 0x1414u;

    #region dxgi.h — the vtables up to the members used.

    [ComImport]
    [Guid("770aae78-f26f-4dba-a829-253c83d1b387")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDXGIFactory1
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        void EnumAdapters(); void MakeWindowAssociation(); void GetWindowAssociation();
        void CreateSwapChain(); void CreateSoftwareAdapter();
        [PreserveSig] int EnumAdapters1(uint index, out IDXGIAdapter1 adapter);
    }

    [ComImport]
    [Guid("29038f61-3839-4626-91fd-086879011a05")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDXGIAdapter1
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        void EnumOutputs(); void GetDesc(); void CheckInterfaceSupport();
        [PreserveSig] int GetDesc1(out AdapterDesc1 desc);
    }

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IDXGIFactory1 factory);
    #endregion
}
