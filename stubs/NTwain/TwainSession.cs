// Stand-in for NTwain's TwainSession: the TWAIN data source manager (DSM) session.
// No TWAIN DSM can be had here, so the session opens and finds no data sources.
using System.Collections;
using NTwain.Data;

namespace NTwain;

public class TwainSession : IEnumerable<DataSource>
{
    private readonly List<DataSource> _sources = new();

    public TwainSession(TWIdentity appId)
    {
        AppId = appId;
    }

    public TWIdentity AppId { get; }

    /// <summary>TWAIN state: 1 = nothing loaded, 2 = DSM loaded, 3 = DSM open, 4 = source open, 5 = enabled, 6/7 = transferring.</summary>
    public int State { get; internal set; } = 1;

    public bool IsDsmOpen => State > 2;

    public bool StopOnTransferError { get; set; }

    // Raised by a source while it transfers; with no sources only SourceDisabled can be raised.
#pragma warning disable CS0067
    public event EventHandler<TransferReadyEventArgs>? TransferReady;
    public event EventHandler<DataTransferredEventArgs>? DataTransferred;
    public event EventHandler? SourceDisabled;
    public event EventHandler<TransferCanceledEventArgs>? TransferCanceled;
    public event EventHandler<TransferErrorEventArgs>? TransferError;
#pragma warning restore CS0067

    public ReturnCode Open()
    {
        if (State < 3) State = 3;
        return ReturnCode.Success;
    }

    public ReturnCode Close()
    {
        if (State > 3) ForceStepDown(3);
        State = 2;
        return ReturnCode.Success;
    }

    public IEnumerable<DataSource> GetSources() => IsDsmOpen ? _sources.ToList() : Enumerable.Empty<DataSource>();

    public void ForceStepDown(int targetState)
    {
        if (State > 4 && targetState <= 4)
        {
            State = 4;
            SourceDisabled?.Invoke(this, EventArgs.Empty);
        }
        if (State > 3 && targetState <= 3)
        {
            foreach (var source in _sources) source.IsOpen = false;
            State = 3;
        }
        if (State > targetState) State = targetState;
    }

    public IEnumerator<DataSource> GetEnumerator() => GetSources().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
