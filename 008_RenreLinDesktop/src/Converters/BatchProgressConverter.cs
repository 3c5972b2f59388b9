/*
 * Turns a bound Batch or Document into whatever one view field needs: a percentage, label, flag,
 * visibility, brush or icon, chosen by the string ConverterParameter. For a Batch, Convert first
 * computes a progress value with CalculateProgress and then switches on the lower-cased mode.
 * Several modes read that progress, and the others read the batch's capture, processing, export or
 * overall status directly. For a Document, one isProcessing flag is computed and passed to the
 * text, brush and icon helpers, which all test the same cases in the same order: rejected or
 * failed, then approved or completed, then processing, then a default. Labels pick English or
 * Vietnamese from LocalizationService.Instance.IsEnglish on each call.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Wpf.Ui.Controls;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Application.Services;

namespace RenreLin.Converters;

/// <summary>
/// Converter robust:
/// - Tính tiến độ từ nhiều nguồn: ExpectedPages/ActualPages, ExpectedDocuments/ActualDocuments
/// - Hỗ trợ UI dùng ConverterParameter:
///   percent          -> double 0..100
///   text             -> "xx%"
///   has_rejected     -> bool (CaptureStatus=Rejected, ProcessingStatus=Failed)
///   badge_visibility -> Visibility (Collapsed nếu hợp lệ, Visible nếu reject/fail)
///   is_completed     -> bool (tiến độ >= 100% hoặc completed)
///   progress_brush   -> Brush (đỏ/xanh lá/xanh dương/xám dựa trên tiến độ)
/// </summary>
public class BatchProgressConverter : IValueConverter
{
    /// <summary>
    /// The returned type depends on the mode, so each binding must pair its mode with a target
    /// property of matching type: double for percent, string for the text modes, or bool,
    /// Visibility, brush or SymbolRegular.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A missing or non-string parameter means percent mode, and mode names are matched
        // case-insensitively in both switches below.
        var mode = (parameter as string) ?? "percent";

        // Làm việc với Batch
        if (value is Batch batch)
        {
            // Computed on every Batch call, even for modes that ignore it. Example: 30 actual of
            // 120 expected pages gives 25. With no expected pages or documents but some pages
            // present, it is a flat 50. An archived or capture-completed batch is 100.
            var progress = CalculateProgress(batch);

            // Unknown modes return the clamped percentage. The text mode rounds half to even, so
            // 12.5 shows as "12%". An archived batch counts as completed even when its capture
            // status is not Completed. The three export modes share one condition, so their text
            // and brush agree.
            return mode.ToLowerInvariant() switch
            {
                "percent" => Math.Clamp(progress, 0, 100),
                "text" => $"{(int)Math.Round(Math.Clamp(progress, 0, 100))}%",
                "has_rejected" => batch.CaptureStatus == CaptureStatus.Rejected || batch.ProcessingStatus == ProcessingStatus.Failed,
                "badge_visibility" => batch.CaptureStatus == CaptureStatus.Rejected || batch.ProcessingStatus == ProcessingStatus.Failed
                    ? Visibility.Visible
                    : Visibility.Collapsed,
                "is_completed" => progress >= 100 || batch.CaptureStatus == CaptureStatus.Completed || batch.Status == BatchStatus.Archived,
                "is_exported" => batch.Status == BatchStatus.Exported || batch.Status == BatchStatus.Archived || batch.ExportStatus == BatchStatus.Exported,
                "scan_status_text" => GetBatchScanStatusText(batch),
                "ocr_status_text" => GetBatchOcrStatusText(batch),
                "export_status_text" => (batch.Status == BatchStatus.Exported || batch.Status == BatchStatus.Archived || batch.ExportStatus == BatchStatus.Exported) 
                    ? (LocalizationService.Instance.IsEnglish ? "Archived & Exported" : "Đã lưu & xuất") 
                    : (LocalizationService.Instance.IsEnglish ? "Unexported" : "Chưa lưu xuất"),
                "export_status_brush" => (batch.Status == BatchStatus.Exported || batch.Status == BatchStatus.Archived || batch.ExportStatus == BatchStatus.Exported)
                    ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#10B981"))
                    : new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#94A3B8")),
                "progress_brush" => GetProgressBrush(progress, batch),
                _ => Math.Clamp(progress, 0, 100)
            };
        }

        // Làm việc với Document
        if (value is Document doc)
        {
            // Capture in progress, OCR pending, OCR running and extracting all count as
            // processing. This flag only decides the result in the helpers when the document is
            // neither rejected or failed nor approved or completed.
            var isProcessing = doc.CaptureStatus == CaptureStatus.Capturing 
                             || doc.ProcessingStatus == ProcessingStatus.OcrRunning 
                             || doc.ProcessingStatus == ProcessingStatus.Extracting
                             || doc.ProcessingStatus == ProcessingStatus.OcrPending;

            // Documents have no percentage, so percent, text and any other unlisted mode return
            // false. A document can be both has_rejected and is_completed, for example QC approved
            // but processing failed. The helpers below settle that by checking rejection first.
            return mode.ToLowerInvariant() switch
            {
                "has_rejected" => doc.QcStatus == QcStatus.Rejected 
                                || doc.CaptureStatus == CaptureStatus.Rejected
                                || doc.ProcessingStatus == ProcessingStatus.Failed,
                "is_completed" => doc.QcStatus == QcStatus.Approved 
                                 || doc.ProcessingStatus == ProcessingStatus.Completed
                                 || doc.CaptureStatus == CaptureStatus.Completed,
                "is_processing" => isProcessing,
                "doc_status_text" => GetDocStatusText(doc, isProcessing),
                "doc_status_brush" => GetDocStatusBrush(doc, isProcessing),
                "doc_status_icon" => GetDocStatusIcon(doc, isProcessing),
                "badge_visibility" => doc.QcStatus == QcStatus.Rejected 
                                     || doc.CaptureStatus == CaptureStatus.Rejected
                                     || doc.ProcessingStatus == ProcessingStatus.Failed
                    ? Visibility.Visible
                    : Visibility.Collapsed,
                _ => false
            };
        }

        // Null or any other type gives "0%" only when the mode is exactly "text", because this
        // comparison is case-sensitive unlike the switches above; otherwise it gives a double 0.
        return mode == "text" ? "0%" : 0d;
    }

    /// <summary>
    /// Uses the capture status first and falls back to the page count when the status alone does
    /// not settle the label.
    /// </summary>
    private static string GetBatchScanStatusText(Batch batch)
    {
        var isEn = LocalizationService.Instance.IsEnglish;
        // NotStarted with pages already counted, and any unlisted status, reach the default arm,
        // which reports Scanned if at least one page exists. A rejected batch still reads as
        // Scanned here, because rejection is surfaced through has_rejected instead.
        return batch.CaptureStatus switch
        {
            CaptureStatus.NotStarted when batch.ActualPages == 0 => isEn ? "New" : "Mới tạo",
            CaptureStatus.Capturing => isEn ? "Capturing" : "Đang quét/nhập",
            CaptureStatus.PendingQC or CaptureStatus.Rejected or CaptureStatus.Completed => isEn ? "Scanned" : "Đã quét",
            _ => batch.ActualPages > 0 ? (isEn ? "Scanned" : "Đã quét") : (isEn ? "New" : "Mới tạo")
        };
    }

    private static string GetBatchOcrStatusText(Batch batch)
    {
        var isEn = LocalizationService.Instance.IsEnglish;
        // Extracted, Reviewed and Completed share one label, and any unlisted value reads as
        // unprocessed, the same as NotStarted.
        return batch.ProcessingStatus switch
        {
            ProcessingStatus.NotStarted => isEn ? "Unprocessed" : "Chưa xử lý",
            ProcessingStatus.OcrPending => isEn ? "Pending OCR" : "Chờ OCR",
            ProcessingStatus.OcrRunning => isEn ? "OCR Running" : "Đang OCR",
            ProcessingStatus.OcrFailed => isEn ? "OCR Failed" : "OCR lỗi",
            ProcessingStatus.Extracting => isEn ? "Extracting" : "Đang trích xuất",
            ProcessingStatus.OcrCompleted => isEn ? "OCR Done" : "OCR xong",
            ProcessingStatus.Failed => isEn ? "Failed" : "Lỗi",
            ProcessingStatus.Extracted or ProcessingStatus.Reviewed or ProcessingStatus.Completed => isEn ? "Completed" : "Hoàn thành",
            _ => isEn ? "Unprocessed" : "Chưa xử lý"
        };
    }

    /// <summary>
    /// Returns the label that matches GetDocStatusBrush and GetDocStatusIcon, because all three use
    /// the same checks in the same order.
    /// </summary>
    private static string GetDocStatusText(Document doc, bool isProcessing)
    {
        // Rejection by QC or capture, or a failed processing run, is checked first, so a document
        // that is also approved still asks for a rescan.
        if (doc.QcStatus == QcStatus.Rejected || doc.CaptureStatus == CaptureStatus.Rejected || doc.ProcessingStatus == ProcessingStatus.Failed)
            return LocalizationService.Instance.IsEnglish ? "Rescan Needed" : "Cần scan lại";
            
        // Approval can come from QC, processing or capture, and any one of them is enough.
        if (doc.QcStatus == QcStatus.Approved || doc.ProcessingStatus == ProcessingStatus.Completed || doc.CaptureStatus == CaptureStatus.Completed)
            return LocalizationService.Instance.IsEnglish ? "Approved" : "Đã duyệt";
            
        if (isProcessing)
            return LocalizationService.Instance.IsEnglish ? "Processing" : "Đang xử lý";
            
        // A document in none of these states gets an empty label, so the bound text shows nothing.
        return string.Empty;
    }

    /// <summary>
    /// Follows the same order as GetDocStatusText, so the label and colour always agree; each call
    /// creates a new brush.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush GetDocStatusBrush(Document doc, bool isProcessing)
    {
        if (doc.QcStatus == QcStatus.Rejected || doc.CaptureStatus == CaptureStatus.Rejected || doc.ProcessingStatus == ProcessingStatus.Failed)
            return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#EF4444"));
            
        if (doc.QcStatus == QcStatus.Approved || doc.ProcessingStatus == ProcessingStatus.Completed || doc.CaptureStatus == CaptureStatus.Completed)
            return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#10B981"));
            
        if (isProcessing)
            return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F59E0B"));
            
        // Fallback brush for a document that is not rejected, approved or processing.
        return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2952A2"));
    }

    /// <summary>
    /// Same order again: warning, then checkmark, then clock, then a plain document icon.
    /// </summary>
    private static SymbolRegular GetDocStatusIcon(Document doc, bool isProcessing)
    {
        if (doc.QcStatus == QcStatus.Rejected || doc.CaptureStatus == CaptureStatus.Rejected || doc.ProcessingStatus == ProcessingStatus.Failed)
            return SymbolRegular.Warning24;
            
        if (doc.QcStatus == QcStatus.Approved || doc.ProcessingStatus == ProcessingStatus.Completed || doc.CaptureStatus == CaptureStatus.Completed)
            return SymbolRegular.CheckmarkCircle24;
            
        if (isProcessing)
            return SymbolRegular.Clock24;
            
        return SymbolRegular.Document24;
    }

    /// <summary>
    /// Tính tiến độ theo ưu tiên:
    /// 1) Pages: ActualPages / ExpectedPages nếu ExpectedPages > 0
    /// 2) Documents: ActualDocuments / ExpectedDocuments nếu ExpectedDocuments > 0
    /// 3) Fallback theo số trang/tài liệu đã có
    /// </summary>
    private static double CalculateProgress(Batch batch)
    {
        // Nếu đã hoàn thành, return 100%
        if (batch.Status == BatchStatus.Archived || batch.CaptureStatus == CaptureStatus.Completed)
            return 100;

        // Ưu tiên theo trang
        if (batch.ExpectedPages > 0)
            return Math.Min(100, batch.ActualPages / (double)batch.ExpectedPages * 100);

        // Theo tài liệu
        if (batch.ExpectedDocuments > 0)
            return Math.Min(100, batch.ActualDocuments / (double)batch.ExpectedDocuments * 100);

        // Nếu có ít nhất 1 page nhưng không có expected, hiển thị tiến độ rough dựa trên pages
        if (batch.ActualPages > 0 || batch.ActualDocuments > 0)
        {
            // Nhưng chỉ hiển thị 50% nếu không biết expected
            return 50;
        }

        // Fallback
        return 0;
    }

    /// <summary>
    /// Trả về SolidColorBrush dựa trên tiến độ và trạng thái:
    /// - Đỏ: Rejected
    /// - Xanh lá: Hoàn thành
    /// - Xanh dương: Đang tiến (tiến độ > 0)
    /// - Xám: Chưa khởi tạo
    /// </summary>
    private static System.Windows.Media.SolidColorBrush GetProgressBrush(double progress, Batch batch)
    {
        // Rejected or failed takes priority over progress, so a fully scanned batch whose
        // processing failed still gets the error brush.
        if (batch.CaptureStatus == CaptureStatus.Rejected || batch.ProcessingStatus == ProcessingStatus.Failed)
            return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#EF4444"));
        // Progress reaches 100 for archived and capture-completed batches as well, because
        // CalculateProgress returns 100 for both.
        if (progress >= 100 || batch.CaptureStatus == CaptureStatus.Completed)
            return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#10B981"));
        // Any partial progress gets the in-progress brush, including the flat 50 used when no
        // expected count exists; zero gets the neutral brush.
        if (progress > 0)
            return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2563EB"));
        return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#94A3B8"));
    }

    /// <summary>
    /// Conversion is one-way, so a binding that writes back throws NotSupportedException.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
