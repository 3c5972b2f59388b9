/*
 * Names eight document block kinds, declared from two-column header to two-column footer.
 */
namespace RenreLin.Pdf;

public enum DocumentBlockKind
{
    Header2Columns,
    Title,
    Preamble,
    Heading,
    ListItem,
    Paragraph,
    Table,
    Footer2Columns
}
