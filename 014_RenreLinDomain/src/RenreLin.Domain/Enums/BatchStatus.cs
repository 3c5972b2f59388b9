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
    Draft = New,
    OcrProcessing = Ocr,
    QcChecking = Qc,
    Created = New,
    QcApproved = Approved
}

/// <summary>
/// Blank page action
/// </summary>
public enum BlankPageAction
{
    Keep = 0,
    Flag = 1,
    AutoDelete = 2,
    Delete = AutoDelete
}
