/*
 * Publishes scanned documents into a versioned folder repository on disk and records each version
 * in the database. Each version gets its own folder repository/{documentId}/V{n} under the
 * configured storage root. Publishing, creating and restoring a version all follow the same steps:
 * compute n as the highest existing version number plus one, clear IsCurrent on older versions,
 * copy or generate the version's files, write a fresh metadata JSON attachment, and persist
 * everything together with an activity log. BuildMetadataDictionaryAsync reads the stored field
 * values and also stages any edits on the value entities, so those edits reach the database only
 * through the caller's later SaveChangesAsync. RestoreVersionAsync builds on
 * CreateNewVersionAsync, and PublishDocumentAsync builds on PublishExportedDocumentAsync.
 */
using System.Text.Json;
using System.IO.Compression;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Pdf;
using RenreLin.Persistence;

namespace RenreLin.Application.Services;

/// <summary>
/// Service chịu trách nhiệm xuất bản tài liệu từ kho Scan vào Kho lưu trữ (Repository) và quản lý phiên bản tài liệu.
/// </summary>
public class RepositoryService
{
    /// <summary>
    /// The context is used for direct queries on documents, versions and logs, and it is the single
    /// unit of work saved at the end of each public method. Metadata values edited in
    /// BuildMetadataDictionaryAsync are marked Modified on it, so the same save writes them.
    /// </summary>
    private readonly AppDbContext _context;
    private readonly IAppSettingsService _settingsService;
    private readonly PdfGenerator _pdfGenerator;
    private readonly OcrService _ocrService;
    private readonly IPageRepository _pageRepository;
    private readonly IDocumentMetadataValueRepository _metadataValueRepository;
    private readonly IDocumentVersionRepository _versionRepository;
    private readonly IDocumentRepository _documentRepository;

    public RepositoryService(
        AppDbContext context,
        IAppSettingsService settingsService,
        PdfGenerator pdfGenerator,
        OcrService ocrService,
        IPageRepository pageRepository,
        IDocumentMetadataValueRepository metadataValueRepository,
        IDocumentVersionRepository versionRepository,
        IDocumentRepository documentRepository)
    {
        _context = context;
        _settingsService = settingsService;
        _pdfGenerator = pdfGenerator;
        _ocrService = ocrService;
        _pageRepository = pageRepository;
        _metadataValueRepository = metadataValueRepository;
        _versionRepository = versionRepository;
        _documentRepository = documentRepository;
    }

    /// <summary>
    /// Tải và merge metadata hiện tại của tài liệu kèm theo các sửa đổi nếu có.
    /// </summary>
    private async Task<Dictionary<string, string>> BuildMetadataDictionaryAsync(Guid documentId, Dictionary<string, string>? updatedMetadata = null, CancellationToken ct = default)
    {
        // Each value carries its field definition. The dictionary key is the definition's label
        // when that is non-blank, otherwise its name.
        var existingValues = await _metadataValueRepository.GetByDocumentIdAsync(documentId, ct);
        // Keys compare case-insensitively, so "Title" and "title" are one entry and the later
        // value in the list wins. A value whose definition has neither a label nor a name is
        // dropped.
        var metadataDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var val in existingValues)
        {
            var key = !string.IsNullOrWhiteSpace(val.FieldDefinition?.Label)
                ? val.FieldDefinition.Label
                : val.FieldDefinition?.Name;

            if (!string.IsNullOrWhiteSpace(key))
            {
                // A null value is stored as an empty string, so every entry serializes as a
                // string.
                metadataDict[key] = val.Value ?? string.Empty;
            }
        }

        if (updatedMetadata != null)
        {
            // Merge updated metadata into dictionary
            foreach (var kvp in updatedMetadata)
            {
                // An edit overrides the stored value. A key that matches no stored field is still
                // added, so it appears in MetadataJson and the JSON attachment even though no
                // value entity carries it.
                metadataDict[kvp.Key] = kvp.Value;

                // Cập nhật luôn trong DocumentMetadataValue entities nếu có sửa đổi (dynamic metadata)
                var existingVal = existingValues.FirstOrDefault(m =>
                    string.Equals(m.FieldDefinition?.Label, kvp.Key, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(m.FieldDefinition?.Name, kvp.Key, StringComparison.OrdinalIgnoreCase));

                if (existingVal != null)
                {
                    existingVal.Value = kvp.Value;
                    existingVal.UpdatedAt = DateTime.UtcNow;
                    // Marking the entry Modified only stages the change; nothing is written until
                    // the caller calls SaveChangesAsync.
                    _context.Entry(existingVal).State = EntityState.Modified;
                }
            }
        }

        return metadataDict;
    }

    /// <summary>
    /// Ghi file metadata.json cho version và trả về file entity.
    /// </summary>
    private static async Task<DocumentVersionFile> WriteVersionMetadataAttachmentAsync(
        Document doc,
        Guid versionId,
        int versionNumber,
        string repoDir,
        Dictionary<string, string> indexMetadata,
        string author,
        string comment,
        CancellationToken ct = default)
    {
        // For example, Code "HS001" at version 3 gives "HS001_v3_metadata.json". The name depends
        // only on the code and the version number, so writing again for the same version
        // overwrites the same file, which SyncCurrentVersionMetadataAsync relies on.
        var metaFileName = $"{doc.Code}_v{versionNumber}_metadata.json";
        var metaFullPath = Path.Combine(repoDir, metaFileName);

        // The document fields are read at call time, so PageCount shows any change the caller made
        // before this call.
        var metadataFileContent = new
        {
            Code = doc.Code,
            Title = doc.Title,
            DocumentType = doc.DocumentType,
            Tags = doc.Tags,
            Notes = doc.Notes,
            PageCount = doc.PageCount,
            VersionNumber = versionNumber,
            Author = author ?? Environment.UserName,
            Date = DateTime.UtcNow,
            Comment = comment,
            Metadata = indexMetadata
        };

        // The file holds an indented snapshot, while MetadataJson on the version row is stored
        // compact.
        var jsonString = JsonSerializer.Serialize(metadataFileContent, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(metaFullPath, jsonString, ct);

        // The size is measured after writing, and falls back to 0 if the file is not found.
        var metaFileInfo = new FileInfo(metaFullPath);
        // The returned row is not added to the context. The caller decides whether to attach it to
        // a new version's Files or to copy its fields onto an existing Metadata row. FilePath is
        // relative to the storage root, so Path.Combine(baseDir, FilePath) finds the file again.
        return new DocumentVersionFile
        {
            Id = Guid.NewGuid(),
            DocumentVersionId = versionId,
            FileName = metaFileName,
            FilePath = Path.Combine("repository", doc.Id.ToString(), $"V{versionNumber}", metaFileName),
            FileType = "Metadata",
            FileSize = metaFileInfo.Exists ? metaFileInfo.Length : 0,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Publish hoặc tạo phiên bản kho từ bản PDF/Multi-TIFF/Excel do người dùng tự xuất ở màn Scan.
    /// Nếu tài liệu chưa có trong kho, tạo mới phiên bản V1. Nếu đã có, tự động tăng số phiên bản lên V+1.
    /// </summary>
    public async Task<DocumentVersion> PublishExportedDocumentAsync(
        Guid documentId,
        IReadOnlyList<(string FileName, string FilePath, string FileType)> exportedFiles,
        string? comment = null,
        string? author = null,
        CancellationToken ct = default)
    {
        // A blank author falls back to the OS user name. This value goes into CreatedBy, the
        // metadata file and the activity log.
        var effectiveAuthor = string.IsNullOrWhiteSpace(author) ? Environment.UserName : author;
        var doc = await _context.Documents
            .Include(d => d.Batch)
                .ThenInclude(b => b!.Project)
            .FirstOrDefaultAsync(d => d.Id == documentId, ct);

        if (doc == null)
        {
            throw new ArgumentException("Không tìm thấy tài liệu.");
        }

        var pages = await _pageRepository.GetByDocumentIdAsync(documentId, ct: ct);
        // Soft-deleted pages are excluded. Sorting by PageNumber fixes the page order of the
        // generated PDF and the count stored in PageCount.
        var activePages = pages.Where(p => !p.IsDeleted).OrderBy(p => p.PageNumber).ToList();

        // With no active pages, publishing still goes ahead when at least one exported file is
        // given; it throws only when both pages and files are empty.
        if (activePages.Count == 0)
        {
            // Cho phép publish nếu người dùng chỉ có excel/multi-tiff từ màn Scan mà không có trang trong DB
            if (exportedFiles == null || exportedFiles.Count == 0)
            {
                throw new InvalidOperationException("Tài liệu không có trang hoặc tệp hoàn chỉnh nào để xuất bản.");
            }
        }

        // Lấy các phiên bản hiện có, sắp xếp mới nhất ở trên
        var versions = await _context.DocumentVersions
            .Include(v => v.Files)
            .Where(v => v.DocumentId == documentId)
            .OrderByDescending(v => v.VersionNumber)
            .ToListAsync(ct);

        // The version flagged IsCurrent is preferred. Because the list is sorted descending, the
        // fallback is the highest-numbered version. This version is the source for carry-forward
        // in step 3.
        var currentVersion = versions.FirstOrDefault(v => v.IsCurrent) ?? versions.FirstOrDefault();
        // The next number comes from the maximum, whichever version is current. With V1 to V3 and
        // IsCurrent on V2, files carry forward from V2 and the new version is V4. With no
        // versions, numbering starts at 1.
        var nextVerNum = currentVersion != null ? versions.Max(v => v.VersionNumber) + 1 : 1;

        // Vô hiệu hóa cờ IsCurrent của các phiên bản cũ
        foreach (var v in versions.Where(v => v.IsCurrent))
        {
            v.IsCurrent = false;
            _context.Entry(v).State = EntityState.Modified;
        }

        // The storage root is read on every call, and stored relative paths resolve against
        // whatever it returns now.
        var baseDir = await _settingsService.GetDefaultStoragePathAsync(ct);
        var repoDir = Path.Combine(baseDir, "repository", doc.Id.ToString(), $"V{nextVerNum}");
        // CreateDirectory does not fail on an existing folder, so a leftover folder with the same
        // version number is reused and same-named files in it are overwritten.
        Directory.CreateDirectory(repoDir);

        // Lấy metadata hiện tại của tài liệu
        var metadataDict = await BuildMetadataDictionaryAsync(documentId, ct: ct);
        // This compact snapshot is what RestoreVersionAsync later deserializes back into a string
        // dictionary.
        var jsonMetadata = JsonSerializer.Serialize(metadataDict, new JsonSerializerOptions { WriteIndented = false });

        var effectiveComment = !string.IsNullOrWhiteSpace(comment) 
            ? comment 
            : (nextVerNum == 1 ? "Xuất bản tài liệu hoàn chỉnh từ màn hình Scan (V1)" : $"Xuất bản phiên bản mới V{nextVerNum} từ màn hình Scan");

        var newVersion = new DocumentVersion
        {
            Id = Guid.NewGuid(),
            DocumentId = documentId,
            VersionNumber = nextVerNum,
            Comment = effectiveComment,
            CreatedBy = effectiveAuthor,
            MetadataJson = jsonMetadata,
            IsCurrent = true,
            CreatedAt = DateTime.UtcNow
        };

        // Records the file types the export supplied, case-insensitively. Steps 2 and 3 skip
        // generating or inheriting any type in this set.
        var processedFileTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. Sao chép các file người dùng vừa xuất ra màn hình scan vào Kho lưu trữ (PDF, TIFF, MultiPage Search PDF, Excel Ocr, JSON, v.v.)
        if (exportedFiles != null)
        {
            foreach (var ef in exportedFiles)
            {
                // Entries with a blank or missing path are skipped without error, and the
                // OriginalImage type is never stored in the repository.
                if (!string.IsNullOrWhiteSpace(ef.FilePath) && File.Exists(ef.FilePath) 
                    && !string.Equals(ef.FileType, "OriginalImage", StringComparison.OrdinalIgnoreCase))
                {
                    // An explicit FileName wins over the source file's own name. This name decides
                    // the destination inside the version folder, so two entries with the same name
                    // end up as one file on disk.
                    var srcFileName = string.IsNullOrWhiteSpace(ef.FileName) 
                        ? Path.GetFileName(ef.FilePath) 
                        : ef.FileName;
                    
                    var destFullPath = Path.Combine(repoDir, srcFileName);
                    
                    // When the export was already written into this version folder, source and
                    // destination resolve to the same full path and the copy is skipped. The
                    // comparison is case-insensitive.
                    if (!string.Equals(Path.GetFullPath(ef.FilePath), Path.GetFullPath(destFullPath), StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(ef.FilePath, destFullPath, true);
                    }
                    
                    // The size is read from the destination after the copy, and is 0 if the file
                    // is absent.
                    var fileInfo = new FileInfo(destFullPath);
                    newVersion.Files.Add(new DocumentVersionFile
                    {
                        Id = Guid.NewGuid(),
                        DocumentVersionId = newVersion.Id,
                        FileName = srcFileName,
                        FilePath = Path.Combine("repository", doc.Id.ToString(), $"V{nextVerNum}", srcFileName),
                        FileType = ef.FileType,
                        FileSize = fileInfo.Exists ? fileInfo.Length : 0,
                        CreatedAt = DateTime.UtcNow
                    });
                    
                    // The type is recorded only after its file has been placed in the folder.
                    processedFileTypes.Add(ef.FileType);
                }
            }
        }

        // 2. Nếu chưa có file PDF trong exportedFiles, tự động tạo bản PDF từ các trang (kèm lớp văn bản OCR nếu có)
        if (!processedFileTypes.Contains("PDF") && activePages.Count > 0)
        {
            var pdfName = $"{doc.Code}_v{nextVerNum}.pdf";
            var pdfPath = Path.Combine(repoDir, pdfName);
            // If generation leaves no file at pdfPath, no PDF row is added and "PDF" stays
            // unrecorded, so step 3 may inherit the previous version's PDF.
            await GenerateCompletePdfForPagesAsync(doc, activePages, pdfPath, ct);

            var fileInfo = new FileInfo(pdfPath);
            if (fileInfo.Exists)
            {
                newVersion.Files.Add(new DocumentVersionFile
                {
                    Id = Guid.NewGuid(),
                    DocumentVersionId = newVersion.Id,
                    FileName = pdfName,
                    FilePath = Path.Combine("repository", doc.Id.ToString(), $"V{nextVerNum}", pdfName),
                    FileType = "PDF",
                    FileSize = fileInfo.Length,
                    CreatedAt = DateTime.UtcNow
                });
                // Recording "PDF" here stops step 3 from also copying the previous version's PDF.
                processedFileTypes.Add("PDF");
            }
        }

        // 3. Thừa kế (carry-forward) các loại tệp khác từ phiên bản trước nếu chưa có cập nhật mới (ví dụ: SearchablePDF, JSON...)
        if (currentVersion != null)
        {
            // Inherits files from the source version whose type was neither supplied nor
            // generated. OriginalImage and Metadata are excluded because a new metadata file is
            // written for every version. For example, if the previous version has PDF,
            // SearchablePDF and Metadata and the export gives PDF, only SearchablePDF is copied.
            foreach (var f in currentVersion.Files)
            {
                if (!string.Equals(f.FileType, "OriginalImage", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(f.FileType, "Metadata", StringComparison.OrdinalIgnoreCase) &&
                    !processedFileTypes.Contains(f.FileType))
                {
                    // Stored paths are relative to the root, so combining with baseDir reaches the
                    // old file. Files no longer on disk are skipped.
                    var srcPath = Path.Combine(baseDir, f.FilePath);
                    var destPath = Path.Combine(repoDir, f.FileName);
                    if (File.Exists(srcPath))
                    {
                        // Files are copied, so each version folder holds its own copies and
                        // earlier folders are left as they are.
                        File.Copy(srcPath, destPath, true);
                        var fileInfo = new FileInfo(destPath);
                        newVersion.Files.Add(new DocumentVersionFile
                        {
                            Id = Guid.NewGuid(),
                            DocumentVersionId = newVersion.Id,
                            FileName = f.FileName,
                            FilePath = Path.Combine("repository", doc.Id.ToString(), $"V{nextVerNum}", f.FileName),
                            FileType = f.FileType,
                            FileSize = fileInfo.Length,
                            CreatedAt = DateTime.UtcNow
                        });
                    }
                }
            }
        }

        // Cập nhật PageCount của tài liệu nếu có trang
        if (activePages.Count > 0)
        {
            // PageCount changes only when pages exist; a files-only publish keeps the previous
            // count.
            doc.PageCount = activePages.Count;
        }

        // The metadata file is written after the PageCount update, so its JSON carries the new
        // count.
        var metadataAttachment = await WriteVersionMetadataAttachmentAsync(
            doc,
            newVersion.Id,
            nextVerNum,
            repoDir,
            metadataDict,
            effectiveAuthor,
            effectiveComment,
            ct);
        newVersion.Files.Add(metadataAttachment);

        // Adding the version also inserts every row in its Files collection.
        _context.DocumentVersions.Add(newVersion);

        // Cập nhật trạng thái kho của tài liệu
        doc.RepositoryStatus = RepositoryStatus.Published;
        doc.UpdatedAt = DateTime.UtcNow;

        // A de-duplicated list of the attached types for the log text, for example "PDF,
        // SearchablePDF, Metadata".
        var attachedTypes = string.Join(", ", newVersion.Files.Select(f => f.FileType).Distinct());
        var versionLog = new ActivityLog
        {
            Id = Guid.NewGuid(),
            Category = "Repository",
            Action = nextVerNum == 1 ? "Publish" : "UpdateVersion",
            Description = nextVerNum == 1 
               ? $"Xuất bản tài liệu {doc.Code} vào Kho lưu trữ (Phiên bản V1, {doc.PageCount} trang, đính kèm: {attachedTypes}, {metadataDict.Count} thuộc tính chỉ mục). Ghi chú: {effectiveComment}"
               : $"Xuất bản phiên bản mới V{nextVerNum} cho tài liệu {doc.Code} ({doc.PageCount} trang, đính kèm: {attachedTypes}, {metadataDict.Count} thuộc tính chỉ mục). Ghi chú: {effectiveComment}",
            EntityId = doc.Id,
            EntityType = "Document",
            UserName = effectiveAuthor,
            DeviceName = Environment.MachineName,
            CreatedAt = DateTime.UtcNow
        };
        _context.ActivityLogs.Add(versionLog);
        // One save persists the cleared flags, the new version with its files, the document
        // changes and the log.
        await _context.SaveChangesAsync(ct);

        return newVersion;
    }

    /// <summary>
    /// Tạo và lấy bản PDF chính thức của các trang (nguyên bản hoặc có Text Layer OCR nếu đã chạy OCR).
    /// </summary>
    private async Task GenerateCompletePdfForPagesAsync(Document doc, List<Page> pages, string pdfPath, CancellationToken ct = default)
    {
        // Any file already at the target is removed so the generator writes to a free path. Errors
        // from the delete are ignored and generation goes ahead.
        if (File.Exists(pdfPath))
        {
            try { File.Delete(pdfPath); } catch {}
        }

        // Kiểm tra tài liệu hoặc trang nào đã OCR xong để tạo PDF có lớp văn bản
        bool hasOcr = doc.OcrStatus == OcrStatus.Completed || pages.Any(p => p.OcrStatus == OcrStatus.Completed);
        if (hasOcr)
        {
            var ocrResults = new List<RenreLin.Ocr.Abstractions.OcrResult>();
            // Results are fetched one page at a time and appended in page order, so the list lines
            // up index by index with pages, which Zip relies on.
            foreach (var page in pages)
            {
                var result = await _ocrService.GetPageOcrResultAsync(page, ct);
                ocrResults.Add(result);
            }
            
            // Zip pairs each page with the OCR result at the same position. The processed image is
            // used when its path is set and the file exists; otherwise the original is used.
            // Rotation is passed through unchanged.
            var pageImagesToMerge = pages.Zip(ocrResults, (p, o) => (
                ImagePath: !string.IsNullOrEmpty(p.ProcessedFilePath) && File.Exists(p.ProcessedFilePath) 
                    ? p.ProcessedFilePath 
                    : p.OriginalFilePath,
                OcrResult: o,
                Rotation: p.Rotation
            )).ToList();

            _pdfGenerator.GenerateSearchablePdf(pageImagesToMerge, pdfPath);
        }
        else
        {
            // Without OCR, an image-only PDF is built from the same choice of image per page.
            var pageImages = pages.Select(p => (
                ImagePath: !string.IsNullOrEmpty(p.ProcessedFilePath) && File.Exists(p.ProcessedFilePath) 
                    ? p.ProcessedFilePath 
                    : p.OriginalFilePath,
                Rotation: p.Rotation
            )).ToList();

            _pdfGenerator.GenerateImagePdf(pageImages, pdfPath);
        }
    }


    /// <summary>
    /// Publish toàn bộ tài liệu vào kho lưu trữ, tạo phiên bản mới từ các trang đã quét.
    /// </summary>
    public async Task<DocumentVersion> PublishDocumentAsync(Guid documentId, string comment, string author = "Hệ thống", CancellationToken ct = default)
    {
        var doc = await _context.Documents
            .Include(d => d.Batch)
                .ThenInclude(b => b!.Project)
            .FirstOrDefaultAsync(d => d.Id == documentId, ct);

        if (doc == null)
        {
            throw new ArgumentException("Không tìm thấy tài liệu.");
        }

        // This check is stricter than the one in PublishExportedDocumentAsync: there is no
        // files-only path here, so a document without active pages throws.
        var pages = await _pageRepository.GetByDocumentIdAsync(documentId, ct: ct);
        var activePages = pages.Where(p => !p.IsDeleted).OrderBy(p => p.PageNumber).ToList();

        if (activePages.Count == 0)
        {
            throw new InvalidOperationException("Tài liệu không có trang hợp lệ nào để xuất bản.");
        }

        // An empty export list means the PDF is always generated from the pages, and other file
        // types are inherited from the current version.
        return await PublishExportedDocumentAsync(documentId, Array.Empty<(string FileName, string FilePath, string FileType)>(), comment, author, ct);
    }

    /// <summary>
    /// Tạo một phiên bản mới (Version N+1) của tài liệu trong kho lưu trữ.
    /// Cho phép upload thêm tệp (PDF, Excel, JSON, TIFF...) và đặt lại thông tin lưu trữ (Metadata).
    /// </summary>
    public async Task<DocumentVersion> CreateNewVersionAsync(
        Guid documentId,
        string comment,
        string author = "Hệ thống",
        Dictionary<string, string>? updatedMetadata = null,
        List<(string FileName, string FilePath, string FileType)>? newFiles = null,
        CancellationToken ct = default,
        bool carryForward = true)
    {
        // The same blank-author fallback as in publishing.
        var effectiveAuthor = string.IsNullOrWhiteSpace(author) ? Environment.UserName : author;
        // FindAsync looks the document up by primary key.
        var doc = await _context.Documents.FindAsync(new object[] { documentId }, ct);
        if (doc == null)
        {
            throw new ArgumentException("Không tìm thấy tài liệu.");
        }

        // Lấy các version cũ
        var existingVersions = await _context.DocumentVersions
            .Include(v => v.Files)
            .Where(v => v.DocumentId == documentId)
            .OrderByDescending(v => v.VersionNumber)
            .ToListAsync(ct);

        // The source version and next number are chosen as in PublishExportedDocumentAsync: prefer
        // IsCurrent, otherwise the highest number; next is the maximum plus one.
        var currentVersion = existingVersions.FirstOrDefault(v => v.IsCurrent) ?? existingVersions.FirstOrDefault();
        var nextVerNum = currentVersion != null ? existingVersions.Max(v => v.VersionNumber) + 1 : 1;

        var baseDir = await _settingsService.GetDefaultStoragePathAsync(ct);
        var repoDir = Path.Combine(baseDir, "repository", doc.Id.ToString(), $"V{nextVerNum}");
        Directory.CreateDirectory(repoDir);

        // 1. Serialize metadata (bao gồm metadata mới hoặc metadata cũ)
        var metadataDict = await BuildMetadataDictionaryAsync(documentId, updatedMetadata, ct);

        var jsonMetadata = JsonSerializer.Serialize(metadataDict, new JsonSerializerOptions { WriteIndented = false });

        // Reset isCurrent của các version cũ
        foreach (var v in existingVersions.Where(v => v.IsCurrent))
        {
            v.IsCurrent = false;
            _context.Entry(v).State = EntityState.Modified;
        }

        // Tạo bản ghi version mới
        var newVersion = new DocumentVersion
        {
            Id = Guid.NewGuid(),
            DocumentId = documentId,
            VersionNumber = nextVerNum,
            Comment = comment,
            CreatedBy = effectiveAuthor,
            MetadataJson = jsonMetadata,
            IsCurrent = true,
            CreatedAt = DateTime.UtcNow
        };

        // Types uploaded in step 2. Carry-forward skips any type in this set.
        var uploadedFileTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 2. Xử lý các file mới đính kèm được chọn thêm
        if (newFiles != null)
        {
            foreach (var nf in newFiles)
            {
                if (!string.Equals(nf.FileType, "OriginalImage", StringComparison.OrdinalIgnoreCase))
                {
                    // The name is used as given. Unlike publishing, there is no fallback to the
                    // source file's name.
                    var destName = nf.FileName;
                    var destFullPath = Path.Combine(repoDir, destName);

                    // Sources that are not on disk are skipped without error, and their type is
                    // not recorded, so the old file of that type can still carry forward.
                    if (File.Exists(nf.FilePath))
                    {
                        // Copy file vào thư mục lưu trữ chính
                        if (!string.Equals(Path.GetFullPath(nf.FilePath), Path.GetFullPath(destFullPath), StringComparison.OrdinalIgnoreCase))
                        {
                            File.Copy(nf.FilePath, destFullPath, true);
                        }

                        var fileInfo = new FileInfo(destFullPath);
                        var relPath = Path.Combine("repository", doc.Id.ToString(), $"V{nextVerNum}", destName);

                        var vFile = new DocumentVersionFile
                        {
                            Id = Guid.NewGuid(),
                            DocumentVersionId = newVersion.Id,
                            FileName = destName,
                            FilePath = relPath,
                            FileType = nf.FileType,
                            FileSize = fileInfo.Length,
                            CreatedAt = DateTime.UtcNow
                        };
                        newVersion.Files.Add(vFile);
                        uploadedFileTypes.Add(nf.FileType);
                    }
                }
            }
        }

        // 3. Thừa kế (carry-forward) các tệp đính kèm từ version cũ nếu chưa có bản chỉnh sửa/thêm mới cùng loại trong version này
        if (currentVersion != null && carryForward)
        {
            foreach (var oldFile in currentVersion.Files)
            {
                if (!string.Equals(oldFile.FileType, "OriginalImage", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(oldFile.FileType, "Metadata", StringComparison.OrdinalIgnoreCase) &&
                    !uploadedFileTypes.Contains(oldFile.FileType))
                {
                    // The relative stored path is resolved against the current storage root.
                    var oldFullPath = Path.Combine(baseDir, oldFile.FilePath);
                    var destName = oldFile.FileName;
                    var destFullPath = Path.Combine(repoDir, destName);

                    if (File.Exists(oldFullPath))
                    {
                        File.Copy(oldFullPath, destFullPath, true);
                        var fileInfo = new FileInfo(destFullPath);
                        var relPath = Path.Combine("repository", doc.Id.ToString(), $"V{nextVerNum}", destName);

                        var vFile = new DocumentVersionFile
                        {
                            Id = Guid.NewGuid(),
                            DocumentVersionId = newVersion.Id,
                            FileName = destName,
                            FilePath = relPath,
                            FileType = oldFile.FileType,
                            FileSize = fileInfo.Length,
                            CreatedAt = DateTime.UtcNow
                        };
                        newVersion.Files.Add(vFile);
                    }
                }
            }
        }

        // The metadata file records the comment exactly as given, since this method uses no
        // default text.
        var metadataAttachment = await WriteVersionMetadataAttachmentAsync(
            doc,
            newVersion.Id,
            nextVerNum,
            repoDir,
            metadataDict,
            effectiveAuthor,
            comment,
            ct);
        newVersion.Files.Add(metadataAttachment);

        _context.DocumentVersions.Add(newVersion);

        // Update repository status for document
        doc.RepositoryStatus = RepositoryStatus.Published;
        doc.UpdatedAt = DateTime.UtcNow;

        // Action is always UpdateVersion here, including for V1.
        var versionLog = new ActivityLog
        {
            Id = Guid.NewGuid(),
            Category = "Repository",
            Action = "UpdateVersion",
            Description = $"Cập nhật tài liệu {doc.Code} lên Phiên bản V{nextVerNum} ({metadataDict.Count} thuộc tính chỉ mục). Lý do: {comment}",
            EntityId = doc.Id,
            EntityType = "Document",
            UserName = effectiveAuthor,
            DeviceName = Environment.MachineName,
            CreatedAt = DateTime.UtcNow
        };
        _context.ActivityLogs.Add(versionLog);

        // The cleared flags, metadata edits, new version with files, document changes and log are
        // all written by this one save.
        await _context.SaveChangesAsync(ct);

        return newVersion;
    }

    /// <summary>
    /// Đồng bộ metadata index hiện tại (document/page metadata) sang version mới nhất.
    /// Cập nhật MetadataJson và file metadata.json attachment trong version hiện tại.
    /// </summary>
    public async Task SyncCurrentVersionMetadataAsync(Guid documentId, string? author = null, CancellationToken ct = default)
    {
        // Returns without writing anything when the document or its current version is not found.
        var doc = await _context.Documents.FindAsync(new object[] { documentId }, ct);
        if (doc == null)
        {
            return;
        }

        // Only the version flagged IsCurrent is updated. If none is flagged, the method returns
        // without falling back to the highest number.
        var currentVersion = await _context.DocumentVersions
            .Include(v => v.Files)
            .FirstOrDefaultAsync(v => v.DocumentId == documentId && v.IsCurrent, ct);
        if (currentVersion == null)
        {
            return;
        }

        // Rebuilt from the stored values only, with no edits applied.
        var metadataDict = await BuildMetadataDictionaryAsync(documentId, ct: ct);
        currentVersion.MetadataJson = JsonSerializer.Serialize(metadataDict, new JsonSerializerOptions { WriteIndented = false });
        currentVersion.UpdatedAt = DateTime.UtcNow;

        var baseDir = await _settingsService.GetDefaultStoragePathAsync(ct);
        // Points at the version's existing folder; CreateDirectory recreates it if it was removed.
        var repoDir = Path.Combine(baseDir, "repository", doc.Id.ToString(), $"V{currentVersion.VersionNumber}");
        Directory.CreateDirectory(repoDir);

        // Author precedence is the explicit argument, then the version's creator, then the OS
        // user. The file name comes from the document's current code, so after a code change the
        // file gets the new name and the row below is pointed at it.
        var newAttachment = await WriteVersionMetadataAttachmentAsync(
            doc,
            currentVersion.Id,
            currentVersion.VersionNumber,
            repoDir,
            metadataDict,
            author ?? currentVersion.CreatedBy ?? Environment.UserName,
            currentVersion.Comment,
            ct);

        // The first Metadata row is updated in place, so the version keeps a single metadata row
        // with its original Id and CreatedAt.
        var oldAttachment = currentVersion.Files.FirstOrDefault(f =>
            string.Equals(f.FileType, "Metadata", StringComparison.OrdinalIgnoreCase));

        if (oldAttachment != null)
        {
            oldAttachment.FileName = newAttachment.FileName;
            oldAttachment.FilePath = newAttachment.FilePath;
            oldAttachment.FileSize = newAttachment.FileSize;
            oldAttachment.UpdatedAt = DateTime.UtcNow;
            _context.Entry(oldAttachment).State = EntityState.Modified;
        }
        else
        {
            // With no such row, the new one is added directly; it is linked through
            // DocumentVersionId.
            _context.DocumentVersionFiles.Add(newAttachment);
        }

        // The version is marked Modified so MetadataJson and UpdatedAt are written.
        _context.Entry(currentVersion).State = EntityState.Modified;
        await _context.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Phục hồi tài liệu về một phiên bản lịch sử bằng cách tạo 1 phiên bản mới kế thừa toàn bộ tệp tin và metadata của version cũ.
    /// </summary>
    public async Task<DocumentVersion> RestoreVersionAsync(Guid documentId, Guid targetVersionId, string author = "Hệ thống", CancellationToken ct = default)
    {
        var doc = await _context.Documents.FindAsync(new object[] { documentId }, ct);
        if (doc == null)
        {
            throw new ArgumentException("Không tìm thấy tài liệu.");
        }

        // The target's files are loaded with it so they can be listed for copying.
        var targetVersion = await _context.DocumentVersions
            .Include(v => v.Files)
            .FirstOrDefaultAsync(v => v.Id == targetVersionId, ct);

        if (targetVersion == null)
        {
            throw new ArgumentException("Không tìm thấy phiên bản cần phục hồi.");
        }

        // The target's stored snapshot is turned back into a dictionary. Empty or null JSON gives
        // an empty dictionary, so the restore then leaves the current field values unchanged.
        var metadataDict = !string.IsNullOrEmpty(targetVersion.MetadataJson) 
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(targetVersion.MetadataJson) ?? new Dictionary<string, string>()
            : new Dictionary<string, string>();

        // Tạo danh sách các file tin cần copy từ version cũ
        var filesToCopy = new List<(string FileName, string FilePath, string FileType)>();
        var baseDir = await _settingsService.GetDefaultStoragePathAsync(ct);

        // Only files still on disk, other than Metadata, are listed. Absolute paths are passed so
        // CreateNewVersionAsync can copy them into the new folder, where OriginalImage entries are
        // dropped anyway.
        foreach (var oldFile in targetVersion.Files)
        {
            var fullPath = Path.Combine(baseDir, oldFile.FilePath);
            if (File.Exists(fullPath) && !string.Equals(oldFile.FileType, "Metadata", StringComparison.OrdinalIgnoreCase))
            {
                filesToCopy.Add((oldFile.FileName, fullPath, oldFile.FileType));
            }
        }

        // carryForward is false so files from the current version are not mixed in, and the
        // target's metadata values are written back onto the stored fields. For example, restoring
        // V2 when V5 is the latest creates V6 holding V2's files. This call already saves, so the
        // new version and its UpdateVersion log are stored before the restore log below.
        var newVersion = await CreateNewVersionAsync(documentId, $"Phục hồi siêu dữ liệu và tệp tin về Phiên bản V{targetVersion.VersionNumber}", author, metadataDict, filesToCopy, ct, carryForward: false);

        // Ghi Activity log
        var restoreLog = new ActivityLog
        {
            Id = Guid.NewGuid(),
            Category = "Repository",
            Action = "RestoreVersion",
            Description = $"Khôi phục tài liệu {doc.Code} về Phiên bản V{targetVersion.VersionNumber}",
            EntityId = doc.Id,
            EntityType = "Document",
            CreatedAt = DateTime.UtcNow
        };
        _context.ActivityLogs.Add(restoreLog);
        await _context.SaveChangesAsync(ct);

        return newVersion;
    }

    /// <summary>
    /// Tạo một tệp ZIP chứa toàn bộ các ảnh quét gốc (Original) của tài liệu từ kho Scan.
    /// </summary>
    public async Task ZipOriginalPagesAsync(Guid documentId, string zipPath, CancellationToken ct = default)
    {
        // Pages come straight from the repository with no IsDeleted filter, so the archive takes
        // every returned page whose original file exists.
        var pages = await _pageRepository.GetByDocumentIdAsync(documentId, ct: ct);
        if (pages.Count == 0)
        {
            throw new InvalidOperationException("Tài liệu không có trang quét nào.");
        }

        // ZipFile.Open in Create mode needs the path to be free, so an existing archive is removed
        // first.
        if (File.Exists(zipPath))
        {
            File.Delete(zipPath);
        }

        // Disposing the archive at the end of the method finishes writing the zip file.
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var page in pages)
        {
            var sourcePath = page.OriginalFilePath;
            if (File.Exists(sourcePath))
            {
                // Entries use only the file name, so the archive has no folders.
                var fileName = Path.GetFileName(sourcePath);
                archive.CreateEntryFromFile(sourcePath, fileName);
            }
        }
    }
}
