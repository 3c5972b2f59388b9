namespace RenreLin.Shared;

/// <summary>
/// Globale Konstanten, die von Server und Client gemeinsam verwendet werden.
/// </summary>
public static class SharedConstants
{
    /// <summary>
    /// Header-Name fuer API-Key-Authentifizierung.
    /// </summary>
    public const string ApiKeyHeaderName = "X-Api-Key";

    /// <summary>
    /// Header-Name fuer Workstation-Identifikation.
    /// </summary>
    public const string WorkstationIdHeaderName = "X-Workstation-Id";

    /// <summary>
    /// Entity-Typ-Konstanten fuer Sync.
    /// </summary>
    public static class EntityTypes
    {
        /// <summary>
        /// Each value equals its member name and is sent as SyncRecordDto.EntityType by both server
        /// and client. If one side changes a string, the two sides no longer match until the other
        /// side changes too.
        /// </summary>
        public const string Project = "Project";
        public const string Batch = "Batch";
        public const string Document = "Document";
        public const string Page = "Page";
        public const string ScanProfile = "ScanProfile";
        public const string ProcessingProfile = "ProcessingProfile";
        public const string ExportProfile = "ExportProfile";
        public const string MetadataTemplate = "MetadataTemplate";
        public const string MetadataFieldDefinition = "MetadataFieldDefinition";
        public const string DocumentMetadataValue = "DocumentMetadataValue";
    }

    /// <summary>
    /// Aenderungstyp-Konstanten fuer Sync.
    /// </summary>
    public static class ChangeTypes
    {
        /// <summary>
        /// These fill SyncRecordDto.ChangeType under the same rule as the entity types, so changing
        /// one here means changing it on both sides together.
        /// </summary>
        public const string Create = "Create";
        public const string Update = "Update";
        public const string Delete = "Delete";
    }

    /// <summary>
    /// Standard-Sperrdauer in Minuten.
    /// </summary>
    public const int DefaultLockDurationMinutes = 30;

    /// <summary>
    /// Maximale Heartbeat-Intervall in Minuten bevor ein Lock als timed out gilt.
    /// </summary>
    public const int HeartbeatTimeoutMinutes = 5;

    /// <summary>
    /// Standard-Intervall fuer Client-Heartbeat in Sekunden.
    /// </summary>
    public const int HeartbeatIntervalSeconds = 60;

    /// <summary>
    /// Standard-Sync-Intervall in Sekunden.
    /// </summary>
    public const int DefaultSyncIntervalSeconds = 30;

    /// <summary>
    /// Maximale Anzahl von Sync-Datensaetzen pro Upload-Batch.
    /// </summary>
    public const int MaxSyncBatchSize = 50;

    /// <summary>
    /// Maximale Anzahl von Sync-Versuchen bevor ein Datensatz als fehlgeschlagen markiert wird.
    /// </summary>
    public const int MaxSyncRetryCount = 10;
}
