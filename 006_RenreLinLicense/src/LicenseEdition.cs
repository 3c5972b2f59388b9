/*
 * Edition names held as string constants, so code that compares or stores a license edition shares
 * one spelling for each.
 */
namespace RenreLin.License;

public static class LicenseEdition
{
    public const string Trial = "Trial";
    public const string Basic = "Basic";
    public const string Pro = "Pro";
    public const string Enterprise = "Enterprise";
    public const string Server = "Server";
    public const string Oem = "OEM";
    public const string Custom = "Custom";
}
