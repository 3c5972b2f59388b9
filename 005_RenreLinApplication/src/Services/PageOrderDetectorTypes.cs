/*
 * Page-order detection vocabulary: the kind of evidence found for a page number, its numeral
 * system, reported issue codes and block codes.
 */
namespace RenreLin.Application.Services;

public enum PageNumberEvidenceKind
{
    None,
    KeywordPattern,    // "Trang 3 / 12"
    SlashTotal,        // "3/12"
    BareNumber,        // "3"
    Roman              // "iii"
}

public enum PageNumberNumeralSystem
{
    Arabic,
    Roman
}

public enum PageOrderIssueCode
{
    DuplicateNumbers,
    MultipleSequencesDetected,
    MissingNumbers,
    DescendingOrder,
    TotalPagesMismatch,
    OutlierDemoted,
    SpreadDetected
}

/// <summary>
/// Shares two names with PageOrderIssueCode but is a separate type, so converting between them
/// needs an explicit mapping.
/// </summary>
public enum PageOrderBlockCode
{
    NeedAtLeastTwoPages,
    NotEnoughDetectedPages,
    NotEnoughDetectedRatio,
    DuplicateNumbers,
    AmbiguousSequences,
    SpreadDetected
}
