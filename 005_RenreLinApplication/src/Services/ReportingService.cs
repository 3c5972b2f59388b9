/*
 * Holds plain report data: per-batch totals, QC error categories, the spread of OCR confidence,
 * and production figures for a period. Every value is set from outside through setters, and
 * QcPassRate is the only derived value.
 */
using System.Text.Json;
using RenreLin.Domain.Interfaces;
using RenreLin.Domain.Enums;

namespace RenreLin.Application.Services;

// --- BÁO CÁO LÔ ---
public class BatchReportItem
{
    public Guid BatchId { get; set; }
    public string BatchCode { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = "KTV";
    public int DocumentCount { get; set; }
    public int TotalPages { get; set; }
    public int QcApprovedPages { get; set; }
    public int QcRejectedPages { get; set; }
    public int QcNeedsReviewPages { get; set; }
    public double AvgOcrConfidence { get; set; }
    public string Status { get; set; } = string.Empty;
    
    /// <summary>
    /// This is a percentage rounded to one decimal place. For example, 45 approved pages out of 60
    /// gives 45 / 60 * 100 = 75.0. With zero pages it returns 0 instead of dividing by zero.
    /// </summary>
    public double QcPassRate => TotalPages > 0 ? Math.Round((double)QcApprovedPages / TotalPages * 100, 1) : 0;
}

// --- BÁO CÁO LỖI QC ---
public class QcErrorCategoryItem
{
    public string Category { get; set; } = string.Empty;
    public int Count { get; set; }
    public double Percent { get; set; }
}

// --- PHÂN PHỐI ĐỘ TIN CẬY OCR ---
public class OcrConfidenceDistribution
{
    /// <summary>
    /// No confidence thresholds are fixed here. Each bucket pairs a count with its percentage,
    /// alongside TotalEvaluated.
    /// </summary>
    public int HighConfidenceCount { get; set; }
    public double HighConfidencePercent { get; set; }
    
    public int MediumConfidenceCount { get; set; }
    public double MediumConfidencePercent { get; set; }
    
    public int LowConfidenceCount { get; set; }
    public double LowConfidencePercent { get; set; }
    
    public double AvgConfidence { get; set; }
    public int TotalEvaluated { get; set; }
}

// --- BÁO CÁO NĂNG SUẤT ---
public class ProductionPeriodStats
{
    public int PeriodPages { get; set; }
    public int PeriodOcrCompleted { get; set; }
    public int PeriodQcApproved { get; set; }
    public int PeriodQcRejected { get; set; }
    public double FirstPassYieldPercent { get; set; } // % QC duyệt lần đầu
    public int ReadyForArchiveDocs { get; set; }
    public double AvgOcrConfidence { get; set; }
}
