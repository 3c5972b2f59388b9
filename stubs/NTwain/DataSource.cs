// Stand-in for NTwain's DataSource, its capability wrappers and DG_CONTROL triplets.
// No TWAIN driver is reachable here: a source reports no capability and cannot be enabled.
using NTwain.Data;

namespace NTwain;

public class DataSource
{
    private readonly TwainSession _session;

    internal DataSource(TwainSession session, string name)
    {
        _session = session;
        Name = name;
        Capabilities = new Capabilities();
        DGControl = new DGControl();
    }

    public string Name { get; }
    public bool IsOpen { get; internal set; }
    public Capabilities Capabilities { get; }
    public DGControl DGControl { get; }

    public ReturnCode Open()
    {
        if (!_session.IsDsmOpen) return ReturnCode.Failure;
        IsOpen = true;
        _session.State = 4;
        return ReturnCode.Success;
    }

    public ReturnCode Close()
    {
        if (!IsOpen) return ReturnCode.Failure;
        IsOpen = false;
        _session.State = 3;
        return ReturnCode.Success;
    }

    public ReturnCode Enable(SourceEnableMode mode, bool modal, IntPtr windowHandle) => ReturnCode.Failure;
}

/// <summary>DG_CONTROL triplets of a source (none are served here).</summary>
public sealed class DGControl
{
}

public sealed class Capabilities
{
    public CapWrapper<BoolType> CapFeederEnabled { get; } = new();
    public CapWrapper<BoolType> CapAutoFeed { get; } = new();
    public CapWrapper<BoolType> CapAutoScan { get; } = new();
    public CapWrapper<BoolType> CapDuplexEnabled { get; } = new();
    public CapWrapper<BoolType> CapIndicators { get; } = new();
    public CapWrapper<BoolType> CapFeederLoaded { get; } = new();
    public CapWrapper<int> CapXferCount { get; } = new();
    public CapWrapper<string> CapSerialNumber { get; } = new();
    public CapWrapper<TWFix32> ICapXResolution { get; } = new();
    public CapWrapper<TWFix32> ICapYResolution { get; } = new();
    public CapWrapper<PixelType> ICapPixelType { get; } = new();
    public CapWrapper<BlankPage> ICapAutoDiscardBlankPages { get; } = new();
}

/// <summary>A capability the source does not report: nothing can be read or set.</summary>
public sealed class CapWrapper<TValue>
{
    public bool IsSupported => false;
    public bool CanGet => false;
    public bool CanSet => false;

    public TValue GetCurrent() => default!;

    public ReturnCode SetValue(TValue value) => ReturnCode.Failure;
}
