/*
 * Writes a document's export set to disk according to an ExportProfile. The set can hold one
 * combined PDF, PDF/A or DOCX file, per-page images, a metadata file and per-page OCR text files,
 * all sharing one file name built from the profile's naming template. Pages come from the page
 * repository in the order returned, and optional OCR results are matched to them by list position,
 * not by page number. An unrecognised document or metadata format writes no file for that part. A
 * separate method flattens every document's metadata in a batch into one CSV, TXT or XLSX table,
 * and another converts existing PDF files to Word and reports the outcome as a WordExportResult.
 */
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Ocr.Abstractions;
using RenreLin.Pdf;
using SixLabors.ImageSharp;

namespace RenreLin.Application.Services;

public class ExportService
{
    private readonly IDocumentRepository _documentRepository;
    private readonly IPageRepository _pageRepository;
    private readonly IDocumentMetadataValueRepository _metadataValueRepository;
    private readonly PdfGenerator _pdfGenerator;
    private readonly WordGenerator _wordGenerator;

    public ExportService(
        IDocumentRepository documentRepository,
        IPageRepository pageRepository,
        IDocumentMetadataValueRepository metadataValueRepository,
        PdfGenerator pdfGenerator,
        WordGenerator? wordGenerator = null)
    {
        _documentRepository = documentRepository;
        _pageRepository = pageRepository;
        _metadataValueRepository = metadataValueRepository;
        _pdfGenerator = pdfGenerator;
        // When no WordGenerator is injected, one is built here, so the Word paths below never work
        // with a null generator.
        _wordGenerator = wordGenerator ?? new WordGenerator(null, null);
    }

    public async Task ExportDocumentAsync(
        Guid documentId,
        ExportProfile profile,
        string projectCode,
        string batchCode,
        string baseExportDirectory,
        IReadOnlyList<OcrResult>? pageOcrResults = null,
        CancellationToken ct = default)
    {
        // A missing document throws ArgumentException. A document with no pages returns before any
        // folder or file is created.
        var document = await _documentRepository.GetByIdAsync(documentId, ct);
        if (document is null)
        {
            throw new ArgumentException("Document not found");
        }

        // The order of this list is the index used to pair pages with pageOcrResults in every
        // branch below.
        var pages = await _pageRepository.GetByDocumentIdAsync(documentId, false, ct);

        if (pages.Count == 0)
        {
            return; // Không có trang nào để xuất
        }

        // Resolve dynamic naming template
        string targetFileName = ResolveNamingTemplate(profile.NamingTemplate, projectCode, batchCode, document.Code);

        // Resolve export directory path
        string exportPath = string.IsNullOrEmpty(profile.CustomExportPath)
            ? Path.Combine(baseExportDirectory, projectCode, batchCode)
            : profile.CustomExportPath;

        // A custom path is used as is, so every project and batch exported with that profile
        // writes into the same folder. CreateDirectory has no effect if the folder already exists.
        Directory.CreateDirectory(exportPath);

        // 1. Generate Document export (PDF or PDF/A)
        if (profile.DocumentFormat.Equals("PDFA", StringComparison.OrdinalIgnoreCase) ||
            profile.DocumentFormat.Equals("PDF/A", StringComparison.OrdinalIgnoreCase) ||
            profile.DocumentFormat.Equals("PDF/A-1b", StringComparison.OrdinalIgnoreCase))
        {
            // PDF/A names are matched case-insensitively, while the PDF and SearchablePDF branch
            // matches exact case, so "pdf" produces no document file.
            string pdfOutPath = Path.Combine(exportPath, targetFileName + ".pdf");
            
            // Each page uses its processed image when present, else the original. A null list, or
            // an index past its end, leaves ocrResult null: three pages with two OCR results give
            // the third page a null ocrResult.
            var pagesData = pages.Select((p, idx) => 
                (path: p.ProcessedFilePath ?? p.OriginalFilePath, 
                 ocrResult: pageOcrResults != null && idx < pageOcrResults.Count ? pageOcrResults[idx] : null,
                 rotation: p.Rotation)).ToList();
            
            // The PDF title falls back to the resolved file name when the document has none.
            _pdfGenerator.GeneratePdfA1b(pagesData, pdfOutPath, document.Title ?? targetFileName, null);
        }
        else if (profile.DocumentFormat == "PDF" || profile.DocumentFormat == "SearchablePDF")
        {
            string pdfOutPath = Path.Combine(exportPath, targetFileName + ".pdf");
            
            // Without OCR results, SearchablePDF falls through to the image-only PDF in the else
            // branch.
            if (profile.DocumentFormat == "SearchablePDF" && pageOcrResults != null)
            {
                var pagesData = pages.Select((p, idx) => 
                    (path: p.ProcessedFilePath ?? p.OriginalFilePath, ocrResult: idx < pageOcrResults.Count ? (OcrResult?)pageOcrResults[idx] : null, rotation: p.Rotation)).ToList();
                _pdfGenerator.GenerateSearchablePdf(pagesData, pdfOutPath);
            }
            else
            {
                var pagesData = pages.Select(p => (path: p.ProcessedFilePath ?? p.OriginalFilePath, rotation: p.Rotation)).ToList();
                _pdfGenerator.GenerateImagePdf(pagesData, pdfOutPath);
            }
        }
        else if (profile.DocumentFormat.Equals("Word", StringComparison.OrdinalIgnoreCase) ||
                 profile.DocumentFormat.Equals("DOCX", StringComparison.OrdinalIgnoreCase) ||
                 profile.DocumentFormat.Contains("Word"))
        {
            string docxOutPath = Path.Combine(exportPath, targetFileName + ".docx");
            
            // Each tuple's aiText is seeded with the OCR full text and stays null for pages that
            // have no OCR result.
            var pagesData = new List<(string imagePath, OcrResult? ocrResult, string? aiText, int rotation)>();
            for (int i = 0; i < pages.Count; i++)
            {
                var page = pages[i];
                var ocrRes = pageOcrResults != null && i < pageOcrResults.Count ? pageOcrResults[i] : null;
                string? aiFmtText = ocrRes?.FullText; // Default to OCR FullText
                string imgPath = page.ProcessedFilePath ?? page.OriginalFilePath;
                pagesData.Add((imgPath, ocrRes, aiFmtText, page.Rotation));
            }
            await _wordGenerator.GenerateDocxFromPdfWorkflowAsync(pagesData, docxOutPath, document.Title ?? targetFileName, false, ct);
        }

        // 2. Generate Thumbnail/Image format export
        if (profile.ImageFormat != "None")
        {
            // Only the exact value "None" skips this step. Files are named by PageNumber padded to
            // three digits, so page 7 with file name A01 becomes A01_page007.jpg.
            for (int i = 0; i < pages.Count; i++)
            {
                var page = pages[i];
                string imgInPath = page.ProcessedFilePath ?? page.OriginalFilePath;
                
                // Any value other than jpeg, png or tiff, ignoring case, is saved as JPEG; "jpg"
                // and "bmp" both take this default.
                string ext = profile.ImageFormat.ToLower() switch
                {
                    "jpeg" => "jpg",
                    "png" => "png",
                    "tiff" => "tiff",
                    _ => "jpg"
                };
                
                string imgOutPath = Path.Combine(exportPath, $"{targetFileName}_page{page.PageNumber:D3}.{ext}");
                
                // Each image is decoded and re-encoded even when the output format matches the
                // source. The using declaration disposes it at the end of each loop pass.
                using var image = await SixLabors.ImageSharp.Image.LoadAsync(imgInPath, ct);
                
                if (ext == "tiff")
                {
                    await image.SaveAsTiffAsync(imgOutPath, ct);
                }
                else if (ext == "png")
                {
                    await image.SaveAsPngAsync(imgOutPath, ct);
                }
                else
                {
                    await image.SaveAsJpegAsync(imgOutPath, ct);
                }
            }
        }

        // 3. Generate Metadata export
        if (profile.MetadataFormat != "None")
        {
            // Field labels become the keys, and a null FieldDefinition or blank label drops the
            // value. Labels that differ only in case overwrite each other, and the later value
            // wins.
            var metadataValues = await _metadataValueRepository.GetByDocumentIdAsync(documentId, ct);
            var metaDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            
            foreach (var val in metadataValues)
            {
                var key = val.FieldDefinition?.Label;
                if (!string.IsNullOrWhiteSpace(key))
                {
                    metaDict[key] = val.Value;
                }
            }

            if (profile.MetadataFormat == "JSON")
            {
                string jsonPath = Path.Combine(exportPath, targetFileName + "_metadata.json");
                // The metadata is written as one indented JSON object that maps each label to its
                // value.
                string jsonStr = System.Text.Json.JsonSerializer.Serialize(metaDict, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(jsonPath, jsonStr, ct);
            }
            else if (profile.MetadataFormat == "CSV")
            {
                string csvPath = Path.Combine(exportPath, targetFileName + "_metadata.csv");
                // Keys and values come from the same dictionary, so header and row columns stay
                // aligned. Each value is quoted with inner quotes doubled, so 5" disk becomes "5""
                // disk", and a null value becomes an empty quoted field. Header labels are written
                // unquoted.
                string headers = string.Join(",", metaDict.Keys);
                string row = string.Join(",", metaDict.Values.Select(v => "\"" + v?.Replace("\"", "\"\"") + "\""));
                await File.WriteAllTextAsync(csvPath, headers + "\n" + row, ct);
            }
            else if (profile.MetadataFormat.Equals("XLSX", StringComparison.OrdinalIgnoreCase) ||
                     profile.MetadataFormat.Equals("XLS", StringComparison.OrdinalIgnoreCase) ||
                     profile.MetadataFormat.Equals("Excel", StringComparison.OrdinalIgnoreCase))
            {
                // Only XLS keeps the .xls extension, while XLSX and Excel produce .xlsx. The sheet
                // holds one header row and a single value row.
                string ext = profile.MetadataFormat.Equals("XLS", StringComparison.OrdinalIgnoreCase) ? "xls" : "xlsx";
                string excelPath = Path.Combine(exportPath, targetFileName + "_metadata." + ext);
                
                var headers = metaDict.Keys.ToList();
                var values = metaDict.Values.Select(v => v ?? string.Empty).ToList();
                
                RenreLin.Application.Services.ExcelExportHelper.CreateXlsx(
                    excelPath,
                    headers,
                    new[] { values },
                    "DocumentMetadata");
            }
        }

        // 4. Per-page OCR text files export
        if (profile.ExportTxtFiles && pageOcrResults != null)
        {
            // Text files are numbered by position in pageOcrResults (i + 1), not by
            // page.PageNumber, so their numbers can differ from the image file names. A null
            // result or empty text gets no file.
            for (int i = 0; i < pageOcrResults.Count; i++)
            {
                var ocr = pageOcrResults[i];
                if (ocr != null && !string.IsNullOrEmpty(ocr.FullText))
                {
                    string txtPath = Path.Combine(exportPath, $"{targetFileName}_page{i + 1:D3}.txt");
                    await File.WriteAllTextAsync(txtPath, ocr.FullText, ct);
                }
            }
        }
    }

    /// <summary>
    /// Placeholders are replaced case-sensitively, {Date} uses the local date, and unknown
    /// placeholders stay in the name. Splitting on invalid file-name characters and joining with
    /// underscores replaces each such character, so "{ProjectCode}/{DocumentCode}" with P1 and D9
    /// becomes P1/D9 and then P1_D9.
    /// </summary>
    private string ResolveNamingTemplate(string template, string projectCode, string batchCode, string docCode)
    {
        string resolved = template
            .Replace("{ProjectCode}", projectCode)
            .Replace("{BatchCode}", batchCode)
            .Replace("{DocumentCode}", docCode)
            .Replace("{Date}", DateTime.Now.ToString("yyyyMMdd"));

        // Sanitize filename
        return string.Join("_", resolved.Split(Path.GetInvalidFileNameChars()));
    }

    /// <summary>
    /// Xuất tệp thống kê siêu dữ liệu gộp toàn bộ tài liệu trong lô (hỗ trợ CSV, TXT và XLSX).
    /// </summary>
    public async Task<string> ExportBatchMetadataSummaryAsync(
        Guid batchId,
        string format,
        string exportDirectory,
        string baseFileName,
        CancellationToken ct = default)
    {
        // The directory is created even when the batch has no documents, and in that case an empty
        // string is returned instead of a path.
        Directory.CreateDirectory(exportDirectory);
        
        var documents = await _documentRepository.GetByBatchIdAsync(batchId, ct);
        if (documents.Count == 0)
        {
            return string.Empty;
        }

        // 1. Thu thập toàn bộ metadata của tài liệu trong lô
        var docMetadataList = new List<(Document Doc, Dictionary<string, string> Meta)>();
        // Union of all labels in the batch; these become the dynamic columns after the five fixed
        // ones.
        var allHeadersSet = new HashSet<string>();
        
        foreach (var doc in documents)
        {
            var vals = await _metadataValueRepository.GetByDocumentIdAsync(doc.Id, ct);
            var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var val in vals)
            {
                var key = val.FieldDefinition?.Label;
                if (!string.IsNullOrWhiteSpace(key))
                {
                    // Null values become empty strings, so every cell handed to the writers below
                    // is non-null.
                    meta[key] = val.Value ?? string.Empty;
                }
            }
            docMetadataList.Add((doc, meta));
            foreach (var k in meta.Keys) allHeadersSet.Add(k);
        }

        // 2. Định nghĩa cấu trúc cột tiêu đề
        var headers = new List<string> { "Mã tài liệu", "Tiêu đề", "Loại tài liệu", "Số trang", "Trạng thái" };
        // Labels are sorted ordinally here, and each row sorts the same set the same way, which
        // keeps every cell under its header.
        headers.AddRange(allHeadersSet.OrderBy(h => h, StringComparer.Ordinal));

        // 3. Thu thập dữ liệu các hàng
        var rows = new List<List<string>>();
        var docIds = docMetadataList.Select(i => i.Doc.Id).Distinct().ToList();
        // Page counts for all documents are fetched in one call and counted per DocumentId. A
        // document with no pages gets 0 through GetValueOrDefault.
        var pagesByDoc = (await _pageRepository.GetByDocumentIdsAsync(docIds, false, default))
            .GroupBy(p => p.DocumentId)
            .ToDictionary(g => g.Key, g => g.Count());

        foreach (var item in docMetadataList)
        {
            var pageCountInDoc = pagesByDoc.GetValueOrDefault(item.Doc.Id, 0);
            var row = new List<string>
            {
                item.Doc.Code ?? string.Empty,
                item.Doc.Title ?? string.Empty,
                item.Doc.DocumentType ?? string.Empty,
                pageCountInDoc.ToString(),
                item.Doc.ProcessingStatus.ToString()
            };
            foreach (var h in allHeadersSet.OrderBy(h => h, StringComparer.Ordinal))
            {
                // A document that lacks a label gets an empty cell in that column.
                row.Add(item.Meta.TryGetValue(h, out var v) ? v : string.Empty);
            }
            rows.Add(row);
        }

        // 4. Ghi xuất tệp
        string resolvedBaseFileName = string.Join("_", baseFileName.Split(Path.GetInvalidFileNameChars()));
        // Matching uses Contains on the trimmed lowercase value. "xls", "xlsx" or "Excel (xlsx)"
        // give .xlsx, "txt" gives tab-separated text, and anything else gives CSV, including
        // "Excel" alone or an empty string.
        string fmt = format.Trim().ToLowerInvariant();

        // Xuất Excel (.xlsx)
        if (fmt.Contains("xls"))
        {
            string path = Path.Combine(exportDirectory, resolvedBaseFileName + ".xlsx");
            RenreLin.Application.Services.ExcelExportHelper.CreateXlsx(path, headers, rows, "BatchMetadata");
            return path;
        }
        // Xuất tệp văn bản (.txt) phân cách tab
        else if (fmt.Contains("txt"))
        {
            string path = Path.Combine(exportDirectory, resolvedBaseFileName + ".txt");
            var sb = new System.Text.StringBuilder();
            // Cells are joined with tabs exactly as stored. Encoding.UTF8 writes a byte order mark
            // at the start of the file.
            sb.AppendLine(string.Join("\t", headers));
            foreach (var r in rows)
            {
                sb.AppendLine(string.Join("\t", r));
            }
            await File.WriteAllTextAsync(path, sb.ToString(), System.Text.Encoding.UTF8, ct);
            return path;
        }
        else
        {
            // Mặc định xuất CSV UTF-8 bảo toàn Tiếng Việt
            string path = Path.Combine(exportDirectory, resolvedBaseFileName + ".csv");
            var sb = new System.Text.StringBuilder();
            // Unlike the per-document CSV, every header and cell here is quoted, with inner quotes
            // doubled.
            sb.AppendLine(string.Join(",", headers.Select(h => "\"" + h.Replace("\"", "\"\"") + "\"")));
            foreach (var r in rows)
            {
                sb.AppendLine(string.Join(",", r.Select(v => "\"" + v.Replace("\"", "\"\"") + "\"")));
            }
            await File.WriteAllTextAsync(path, sb.ToString(), System.Text.Encoding.UTF8, ct);
            return path;
        }
    }

    /// <summary>Chuyển các tệp PDF sang Word (.docx) vào thư mục xuất; kết quả cho màn hình Tài liệu.</summary>
    public async Task<WordExportResult> ExportToWordAsync(IReadOnlyList<string> pdfPaths, string outputFolder, string? auditor = null, CancellationToken ct = default)
    {
        // Every exception, cancellation included, is caught and returned as a result with only
        // ErrorMessage set. Files converted before the failure stay on disk.
        try
        {
            Directory.CreateDirectory(outputFolder);
            string? outputPath = null;
            var pageCount = 0;
            foreach (var pdfPath in pdfPaths)
            {
                ct.ThrowIfCancellationRequested();
                // Each output takes the source PDF's file name with a .docx extension, and
                // outputPath keeps only the last one.
                outputPath = await _wordGenerator.ConvertPdfFileToDocxAsync(pdfPath, Path.Combine(outputFolder, Path.GetFileNameWithoutExtension(pdfPath) + ".docx"));
                // The PDF is opened again in import mode only to count its pages for the result.
                using var pdf = PdfSharp.Pdf.IO.PdfReader.Open(pdfPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                pageCount += pdf.PageCount;
            }

            // A single input reports its .docx path, while zero or several inputs report the
            // folder. An empty list returns Success with zero counts.
            return new WordExportResult { Success = true, OutputFilePath = pdfPaths.Count == 1 ? outputPath : outputFolder, TotalFilesProcessed = pdfPaths.Count, PageCount = pageCount };
        }
        catch (Exception ex)
        {
            return new WordExportResult { ErrorMessage = ex.Message };
        }
    }
}

/// <summary>
/// Success defaults to false, so the error result only has to set ErrorMessage.
/// </summary>
public class WordExportResult
{
    public bool Success { get; init; }
    public string? OutputFilePath { get; init; }
    public int TotalFilesProcessed { get; init; }
    public int PageCount { get; init; }
    public string? ErrorMessage { get; init; }
}
