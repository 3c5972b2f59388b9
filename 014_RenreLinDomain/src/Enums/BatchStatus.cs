/*
 * Defines batch status and blank page action values, where several names are aliases that share
 * one number.
 */
namespace RenreLin.Domain.Enums;

/// <summary>
/// Batch/Lot status
/// </summary>
public enum BatchStatus
{
    New = 0,
    Scanning = 1,
    Processing = 2,
    Ocr = 3,
    Qc = 4,
    Approved = 5,
    Exported = 6,
    Completed = 7,
    /// <summary>
    /// Draft and Created equal New, so ToString and switch cases cannot tell them apart; a new
    /// member needs a fresh number.
    /// </summary>
    Draft = New,
    OcrProcessing = Ocr,
    QcChecking = Qc,
    Created = New,
    QcApproved = Approved,
    Indexing = 8,
    Synced = 9,
    Archived = 10,
    InternalReview = 11,
    Received = 12,
    Rejected = 13,
    PartialApproved = 14,
    Validated = 15
}

/// <summary>
/// Blank page action
/// </summary>
public enum BlankPageAction
{
    Keep = 0,
    Flag = 1,
    AutoDelete = 2,
    Delete = AutoDelete,
    Remove = AutoDelete,
    Annotate = Flag
}
