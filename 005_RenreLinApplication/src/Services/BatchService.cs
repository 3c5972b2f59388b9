/*
 * Manages a project's batches through the batch and project repositories and the storage service.
 * Creation checks that the project exists and the code is unused, makes the batch folders, then
 * stores the record. Codes are suggested by reading the project's BATCH- numbers and probing the
 * repository for a free one. Image counting walks the originals folder on disk.
 */
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Application.Services;

/// <summary>
/// Application service for batches (lots) of a project and their storage folders.
/// </summary>
public class BatchService
{
    /// <summary>
    /// Compared case-insensitively against Path.GetExtension, which includes the leading dot, so
    /// ".TIF" and ".tif" both count.
    /// </summary>
    private static readonly string[] ImageExtensions = { ".tif", ".tiff", ".jpg", ".jpeg", ".png", ".bmp", ".webp" };

    private readonly IBatchRepository _batchRepository;
    private readonly IProjectRepository _projectRepository;
    private readonly IStorageService _storageService;

    public BatchService(IBatchRepository batchRepository, IProjectRepository projectRepository, IStorageService storageService)
    {
        _batchRepository = batchRepository;
        _projectRepository = projectRepository;
        _storageService = storageService;
    }

    public async Task<IReadOnlyList<Batch>> GetBatchesByProjectAsync(Guid projectId, CancellationToken ct = default)
    {
        return await _batchRepository.GetByProjectIdAsync(projectId, ct);
    }

    /// <summary>
    /// Creates a batch in the project and its folders (originals, processed, thumbnails, ocr).
    /// </summary>
    public async Task<Batch> CreateBatchAsync(
        Guid projectId,
        string code,
        string? description = null,
        int expectedDocuments = 0,
        int expectedPages = 0,
        CancellationToken ct = default)
    {
        // A missing project throws before any folder is made.
        var project = await _projectRepository.GetByIdAsync(projectId, ct)
            ?? throw new InvalidOperationException("Project not found.");

        // Uniqueness is checked through GetByCodeAsync with the code alone, without the project
        // id.
        if (await _batchRepository.GetByCodeAsync(code, ct) is not null)
        {
            throw new InvalidOperationException($"Batch code '{code}' already exists.");
        }

        // The folders are made before the record is added, so they are already on disk if AddAsync
        // throws.
        await _storageService.CreateBatchStorageAsync(project.StoragePath, code, ct);

        return await _batchRepository.AddAsync(new Batch
        {
            ProjectId = projectId,
            Code = code,
            Description = description,
            ExpectedDocuments = expectedDocuments,
            ExpectedPages = expectedPages
        }, ct);
    }

    public async Task UpdateBatchAsync(Batch batch, CancellationToken ct = default)
    {
        // Version is raised on the caller's instance before the repository call, so the object
        // keeps the new value even if UpdateAsync throws.
        batch.Version++;
        await _batchRepository.UpdateAsync(batch, ct);
    }

    /// <summary>Deletes a batch logically (its documents with it); files stay on disk.</summary>
    public async Task DeleteBatchAsync(Guid batchId, CancellationToken ct = default)
    {
        await _batchRepository.DeleteAsync(batchId, ct);
    }

    /// <summary>
    /// Next free batch code in format BATCH-XXX, numbered after the project's batches.
    /// </summary>
    public async Task<string> GenerateBatchCodeAsync(Guid projectId, CancellationToken ct = default)
    {
        const string prefix = "BATCH-";
        var batches = await _batchRepository.GetByProjectIdAsync(projectId, ct);

        // Finds the highest numeric suffix among codes with the prefix, matched
        // case-insensitively; a suffix that doesn't parse as an int is ignored. Example:
        // BATCH-007, batch-12 and LOT-3 give maxSeq 12.
        int maxSeq = 0;
        foreach (var batch in batches)
        {
            if (batch.Code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(batch.Code.Substring(prefix.Length), out int seq) &&
                seq > maxSeq)
            {
                maxSeq = seq;
            }
        }

        int nextSeq = maxSeq + 1;
        // Probes upward until GetByCodeAsync finds nothing, so a code already taken is skipped: if
        // BATCH-013 exists, BATCH-014 is tried next.
        while (true)
        {
            // D3 pads to at least three digits: 13 becomes BATCH-013, and 1000 stays BATCH-1000.
            var candidate = $"{prefix}{nextSeq:D3}";
            if (await _batchRepository.GetByCodeAsync(candidate, ct) is null)
            {
                return candidate;
            }
            nextSeq++;
        }
    }

    /// <summary>Counts the image files in the batch's originals folder.</summary>
    public async Task<int> CountImagesInBatchAsync(Guid batchId, CancellationToken ct = default)
    {
        var batch = await _batchRepository.GetByIdAsync(batchId, ct);
        // An unknown batch, an unknown project or a missing folder all yield 0 rather than an
        // error.
        if (batch is null) return 0;
        var project = await _projectRepository.GetByIdAsync(batch.ProjectId, ct);
        if (project is null) return 0;

        var folder = _storageService.GetOriginalsPath(project.StoragePath, batch.Code);
        if (!Directory.Exists(folder)) return 0;

        // Files in subfolders count too, and a file's type is judged only by its extension.
        return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Count(f => ImageExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase));
    }
}
