/*
 * Declares four extraction modes, implicitly numbered zero to three in declaration order.
 */
namespace RenreLin.Application.Extraction;

public enum ExtractionDirection
{
    Horizontal,
    Vertical,
    GlobalRegex,
    Barcode,
}
