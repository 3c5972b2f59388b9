// Stands in for the RenreLin central sync server that 007's ServerApiClient calls:
// GET api/health, POST api/workstations/register, POST api/workstations/{id}/heartbeat, POST api/sync,
// POST api/files/upload (multipart), POST api/locks/acquire, POST api/locks/release.
// A small working replacement kept in memory (uploaded files in a temp folder), listening on 127.0.0.1 with a free port.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenreLin.Shared.DTOs;

namespace RenreLin.Stubs.SyncServer;

public sealed class SyncServerStub : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<Guid, WorkstationDto> _workstations = new();
    private readonly Dictionary<Guid, SyncRecordDto> _records = new();
    private readonly Dictionary<Guid, DocumentLockDto> _locks = new();

    public string Url { get; }
    public string FilesRoot { get; } = Path.Combine(Path.GetTempPath(), "rl-syncserver-" + Guid.NewGuid().ToString("N"));
    public IReadOnlyDictionary<Guid, WorkstationDto> Workstations => _workstations;

    public IReadOnlyList<SyncRecordDto> Records
    {
        get { lock (_gate) return _records.Values.ToList(); }
    }

    public SyncServerStub()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        _app = builder.Build();

        _app.MapGet("/api/health", () => Results.Ok(new { status = "Healthy" }));
        _app.MapPost("/api/workstations/register", Register);
        _app.MapPost("/api/workstations/{id:guid}/heartbeat", Heartbeat);
        _app.MapPost("/api/sync", Sync);
        _app.MapPost("/api/files/upload", UploadAsync).DisableAntiforgery();
        _app.MapPost("/api/locks/acquire", Acquire);
        _app.MapPost("/api/locks/release", Release);

        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    private RegisterWorkstationResponse Register(RegisterWorkstationRequest request)
    {
        var existing = _workstations.Values.FirstOrDefault(w => w.MachineId == request.MachineId);
        var workstation = new WorkstationDto
        {
            Id = existing?.Id ?? Guid.NewGuid(),
            Name = request.Name,
            MachineId = request.MachineId,
            IpAddress = request.IpAddress,
            LastHeartbeat = DateTime.UtcNow,
            IsOnline = true
        };
        _workstations[workstation.Id] = workstation;
        var apiKey = string.IsNullOrEmpty(request.ApiKey) ? Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) : request.ApiKey;
        return new RegisterWorkstationResponse { WorkstationId = workstation.Id, ApiKey = apiKey, Success = true };
    }

    private IResult Heartbeat(Guid id)
    {
        if (!_workstations.TryGetValue(id, out var workstation))
            return Results.NotFound();
        _workstations[id] = workstation with { LastHeartbeat = DateTime.UtcNow, IsOnline = true };
        return Results.Ok();
    }

    // Stores each record once (by Id). A change older than the last change another workstation
    // already stored for the same entity is a conflict and is not stored.
    private SyncResponse Sync(SyncRequest request)
    {
        var processed = new List<SyncRecordDto>();
        var conflicts = new List<ConflictInfo>();
        lock (_gate)
        {
            foreach (var record in request.Records)
            {
                var history = _records.Values.Where(r => r.EntityId == record.EntityId && r.Id != record.Id).ToList();
                var newer = history.FirstOrDefault(r => r.WorkstationId != record.WorkstationId && r.CreatedAt > record.CreatedAt);
                if (newer is not null)
                {
                    conflicts.Add(new ConflictInfo
                    {
                        EntityId = record.EntityId,
                        EntityType = record.EntityType,
                        ConflictReason = $"Changed later by workstation {newer.WorkstationId}.",
                        ServerVersion = history.Count,
                        ClientVersion = history.Count(r => r.CreatedAt < record.CreatedAt)
                    });
                    continue;
                }

                _records[record.Id] = record;
                processed.Add(record);
            }
        }

        return new SyncResponse { Success = true, ProcessedRecords = processed, Conflicts = conflicts };
    }

    private async Task<IResult> UploadAsync(HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        var file = form.Files.GetFile("File");
        if (file is null || !Guid.TryParse(form["EntityId"], out var entityId))
            return Results.BadRequest("File and EntityId are required.");

        var target = Path.Combine(FilesRoot, form["EntityType"].ToString(), entityId.ToString("N"), Path.GetFileName(file.FileName));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await using (var stream = File.Create(target))
            await file.CopyToAsync(stream);

        var checksum = form["Checksum"].ToString();
        if (!string.IsNullOrEmpty(checksum))
        {
            await using var saved = File.OpenRead(target);
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(saved));
            if (!actual.Equals(checksum, StringComparison.OrdinalIgnoreCase))
            {
                saved.Close();
                File.Delete(target);
                return Results.BadRequest($"Checksum mismatch: expected {checksum}, got {actual}.");
            }
        }

        return Results.Ok(new FileUploadResponse { Success = true, StoragePath = target });
    }

    // One holder per document: another workstation is refused while the lock has not expired;
    // the holder itself renews it.
    private AcquireLockResponse Acquire(AcquireLockRequest request)
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            if (_locks.TryGetValue(request.DocumentId, out var held) && held.LockExpiry > now && held.WorkstationId != request.WorkstationId)
            {
                return new AcquireLockResponse
                {
                    Success = false,
                    ErrorMessage = $"Document is locked by workstation {held.WorkstationId} until {held.LockExpiry:O}.",
                    ExistingLock = held
                };
            }

            var renewed = held is not null && held.WorkstationId == request.WorkstationId && held.LockExpiry > now;
            var lockDto = new DocumentLockDto
            {
                Id = renewed ? held!.Id : Guid.NewGuid(),
                DocumentId = request.DocumentId,
                WorkstationId = request.WorkstationId,
                LockOwner = _workstations.TryGetValue(request.WorkstationId, out var ws) ? ws.Name : request.WorkstationId.ToString(),
                LockTime = renewed ? held!.LockTime : now,
                LockExpiry = now.AddMinutes(request.DurationMinutes)
            };
            _locks[request.DocumentId] = lockDto;
            return new AcquireLockResponse { Success = true, LockId = lockDto.Id, LockExpiry = lockDto.LockExpiry };
        }
    }

    private IResult Release(ReleaseLockRequest request)
    {
        lock (_gate)
        {
            if (_locks.TryGetValue(request.DocumentId, out var held) && held.WorkstationId != request.WorkstationId && held.LockExpiry > DateTime.UtcNow)
                return Results.Conflict("Lock is held by another workstation.");
            _locks.Remove(request.DocumentId);
            return Results.Ok();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        try { Directory.Delete(FilesRoot, true); } catch { }
    }
}
