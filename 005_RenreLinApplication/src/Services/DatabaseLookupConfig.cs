using System.Collections.Generic;

namespace RenreLin.Application.Services;

/// <summary>
/// Configuration for a database-driven lookup using an SQLite database file.
/// </summary>
public class DatabaseLookupConfig
{
    /// <summary>
    /// Unique name for this lookup configuration (e.g. "DriversLicenses").
    /// </summary>
    public string Name { get; set; } = "DefaultLookup";

    /// <summary>
    /// Path to the SQLite database file.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// The key column name in the database.
    /// E.g. "DL_NUMBER" or "VIN_NUMBER".
    /// </summary>
    public string KeyColumn { get; set; } = string.Empty;

    /// <summary>
    /// Mapping of database column names to metadata field names.
    /// Key = database column name (e.g. "LICENSE_CLASS"), Value = metadata field name (e.g. "LicenseClass").
    /// </summary>
    public Dictionary<string, string> ColumnToMetadataFieldMap { get; set; } = new();
}
