/*
 * Two severity levels, with Warning numerically below Critical.
 */
namespace RenreLin.Services
{
    public enum OcrReviewSeverity { Warning, Critical }
}
