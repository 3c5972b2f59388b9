namespace RenreLin.Domain.Enums;

/// <summary>Scan source type.</summary>
public enum ScanSource
{
    Flatbed,
    Adf,
    /// <summary>
    /// Feeder is the same value as Adf (1).
    /// </summary>
    Feeder = Adf
}

/// <summary>Color mode for scanning.</summary>
public enum ColorMode
{
    Color,
    Grayscale,
    BlackAndWhite,
    Bitonal = BlackAndWhite,
    BlackWhite = BlackAndWhite,
    /// <summary>
    /// None is pinned at 3, after BlackAndWhite (2) and its two aliases.
    /// </summary>
    None = 3
}

/// <summary>Paper size for scanning.</summary>
public enum PaperSize
{
    Auto,
    A4,
    A3,
    A5,
    Letter,
    Legal,
    B4,
    B5,
    /// <summary>
    /// Custom is 99, well away from the sizes. Largo equals B4 (6) and Executivo equals B5 (7).
    /// </summary>
    Custom = 99,
    Largo = B4,
    Executivo = B5
}

/// <summary>Page limit mode for scanning.</summary>
public enum PageLimitMode
{
    All,
    Single,
    Custom,
    /// <summary>
    /// None, Unlimited and AllPages all equal All (0).
    /// </summary>
    None = All,
    Unlimited = All,
    SinglePage = Single,
    CustomLimit = Custom,
    AllPages = All,
    OnePage = Single,
    NPages = Custom
}

/// <summary>Page naming mode for scanning.</summary>
public enum PageNamingMode
{
    Sequence,
    Custom,
    AutoMetadata,
    Auto = Sequence,
    /// <summary>
    /// The explicit 3 is needed. Without it FromOcrText would follow Auto (0) and take 1, colliding
    /// with Custom.
    /// </summary>
    FromOcrText = 3,
    CustomName = Custom,
    SequentialNaming = Sequence,
    Sequential = Sequence,
    AutoSeq = Sequence,
    AutoContent = AutoMetadata,
    OcrContentAndMetadata = AutoMetadata,
    AutoFromOcr = AutoMetadata,
    Ocr = AutoMetadata,
    Manual = Custom,
    /// <summary>
    /// FromLocalFile (4) and Template (5) are pinned because the alias before them would restart
    /// implicit numbering at 2.
    /// </summary>
    FromLocalFile = 4,
    Template = 5,
    Predefined = Template
}

/// <summary>Capture status for scan sessions.</summary>
public enum CaptureStatus
{
    New,
    Capturing,
    PendingQC,
    Rejected,
    Approved,
    NotStarted = New,
    /// <summary>
    /// Completed is pinned at 5 after Approved (4). NotStarted equals New (0).
    /// </summary>
    Completed = 5,
    Importing = 6,
    Ready = 7,
    Processing = 8,
    Failed = 9,
    NeedRescan = 10
}

/// <summary>Confidence of a document classification.</summary>
public enum ClassificationConfidence
{
    None = 0,
    High = 1,
    Low = 2,
    Confirmed = 3,
    Unclassified = 4,
    Unknown = Unclassified,
    /// <summary>
    /// Medium is 5, above both High (1) and Low (2), so numeric order does not rank confidence.
    /// </summary>
    Medium = 5
}

/// <summary>Image processing pipeline steps.</summary>
[Flags]
public enum ImageProcessingStep
{
    None = 0,
    OrientationDetection = 1,
    Deskew = 2,
    BorderDetection = 4,
    AutoCrop = 8,
    PerspectiveCorrection = 16,
    Denoise = 32,
    ContrastEnhancement = 64,
    Binarization = 128,
    BlankPageDetection = 256,
    QualityAnalysis = 512,
    HolePunchRemoval = 1024,
    Despeckle = 2048,
    /// <summary>
    /// The values are powers of two so they combine with |. All covers the twelve bits 1 through
    /// 2048 only.
    /// </summary>
    All = 4095,
    DetectOrientation = OrientationDetection,
    Contrast = ContrastEnhancement,
    Quality = QualityAnalysis,
    /// <summary>
    /// QualityCheck carries BlankPageDetection's value (256), not QualityAnalysis's (512).
    /// </summary>
    QualityCheck = BlankPageDetection,
    AutoRotate = OrientationDetection,
    Binarize = Binarization,
    ContrastBrightness = ContrastEnhancement,
    HolePunchDetection = HolePunchRemoval,
    Sharpen = 4096,
    AdaptiveContrast = 8192
}

/// <summary>Document view mode.</summary>
public enum DocumentViewMode
{
    SinglePage,
    TwoPages,
    ContinuousFlow,
    AutoResponsive
}

/// <summary>Document separation method.</summary>
public enum DocumentSeparationMethod
{
    /// <summary>
    /// None is 0, the value an unset SeparationMethod holds.
    /// </summary>
    None,
    Manual,
    BlankPage,
    Barcode,
    PatchCode,
    FixedPageCount,
    OcrRule
}

/// <summary>OCR processing status.</summary>
public enum OcrStatus
{
    None,
    Pending,
    Processing,
    Completed,
    Failed,
    NotOcrd = None,
    /// <summary>
    /// PartialCompleted is pinned at 5 after Failed (4). Disabled is 6, Queued 7 and Skipped 8.
    /// </summary>
    PartialCompleted = 5,
    Disabled = 6,
    NotStarted = None,
    Partial = PartialCompleted,
    Queued = 7,
    Skipped = 8
}

/// <summary>Metadata field type.</summary>
public enum MetadataFieldType
{
    Text,
    LongText,
    Number,
    Decimal,
    Date,
    DateTime,
    Boolean,
    Select,
    MultiSelect,
    Barcode,
    AutoNumber,
    Reference,
    Currency
}

/// <summary>Batch processing status enum.</summary>
public enum ProcessingStatus
{
    New,
    OcrPending,
    OcrRunning,
    OcrCompleted,
    OcrFailed,
    Extracting,
    MetadataCompleted,
    PendingQC,
    Rejected,
    Approved,
    NotStarted = New,
    Unprocessed = New,
    OcrProcessing = OcrRunning,
    Extracted = MetadataCompleted,
    QcRejected = Rejected,
    Queued = OcrPending,
    /// <summary>
    /// Completed is pinned at 10 because the alias before it would restart implicit numbering at 2,
    /// colliding with OcrRunning.
    /// </summary>
    Completed = 10,
    Processing = 11,
    EditedAfterOcr = 12,
    Reviewed = 13,
    Failed = 14,
    Exported = 15,
    SourceMissing = 16
}

/// <summary>Project status.</summary>
public enum ProjectStatus
{
    Draft,
    Active,
    Paused,
    Completed,
    Archived,
    InQc,
    Unsigned,
    Partial,
    Fully,
    /// <summary>
    /// Setup equals Draft (0), the Project default.
    /// </summary>
    Setup = Draft
}

/// <summary>QC status.</summary>
public enum QcStatus
{
    Pending,
    NeedsReview,
    Approved,
    Rejected,
    /// <summary>
    /// NotChecked equals Pending (0). ConditionalPass is pinned at 4 after Rejected (3).
    /// </summary>
    NotChecked = Pending,
    ConditionalPass = 4,
    InReview = NeedsReview
}

/// <summary>Scan session status for two-phase scan-to-existing.</summary>
public enum ScanSessionStatus
{
    Scanning,     // ADF/flatbed acquisition in progress
    Processing,   // deskew/crop/despeckle running on captured pages
    PendingReview,// finished; awaiting operator review
    Committing,   // user pressed Done; writing to repo
    Completed,    // commit succeeded
    Failed,
    Recovered,
    Started = Scanning,
    Running = Scanning,
    WaitingForSeparationReview = PendingReview,
    Faulted = Failed,
    Committed = Completed,
    /// <summary>
    /// Scanned is pinned at 7 after Recovered (6). Pending equals PendingReview (2).
    /// </summary>
    Scanned = 7,
    Pending = PendingReview
}

/// <summary>Structure journal operation types for atomic undo/redo.</summary>
public enum StructureOperationType
{
    /// <summary>
    /// Starts at 1, so 0 names no operation.
    /// </summary>
    ReSplit = 1,
    Undo = 2,
    ManualSplit = 3,
    ManualMerge = 4,
    Commit = 5
}

/// <summary>Boundary status for evaluation results.</summary>
public enum BoundaryStatus
{
    Pending = 0,
    AutoSame = 1,
    AutoSplit = 2,
    NeedsMoreEvidence = 3,
    NeedsReview = 4,
    ConfirmedByOperator = 5,
    SeparatorConfirmed = 6,
    /// <summary>
    /// UncertainPending and Uncertain equal Pending (0). AutoAccept is AutoSplit and AutoReject is
    /// AutoSame.
    /// </summary>
    UncertainPending = Pending,
    Uncertain = Pending,
    Review = NeedsReview,
    ManualOverride = ConfirmedByOperator,
    Confirmed = SeparatorConfirmed,
    SeparatorSplit = SeparatorConfirmed,
    SeparatorSheet = SeparatorConfirmed,
    Separate = AutoSplit,
    Join = AutoSame,
    AutoAccept = AutoSplit,
    AutoReject = AutoSame,
    /// <summary>
    /// Values from SuggestedSplit on are pinned from 7 so they stay clear of the aliased 0–6.
    /// </summary>
    SuggestedSplit = 7,
    Suspect = 8,
    SeparatorLike = 9,
    HighConfidence = 10,
    UserModified = 11,
    Applied = 12,
    Ignored = 13,
    UndoPending = 14,
    Detected = 15,
    Conflict = 16
}

/// <summary>Method used for document separation.</summary>
public enum SeparationMethodType
{
    None = 0,
    PhysicalSeparatorOnly = 1,
    RulesOnly = 2,
    Hybrid = 3,
    /// <summary>
    /// SeparatorSheet equals PhysicalSeparatorOnly (1), the default in both separation entities.
    /// </summary>
    SeparatorSheet = PhysicalSeparatorOnly,
    Sequential = 4,
    ContentBoundary = 5,
    FixedCount = 6
}

/// <summary>Tentative document status for batch pages before commit.</summary>
public enum TentativeDocumentStatus
{
    Forming = 0,
    Ready = 1,
    Committed = 2,
    Cancelled = 3,
    /// <summary>
    /// Draft and Tentative equal Forming (0).
    /// </summary>
    Draft = Forming,
    Tentative = Forming
}

/// <summary>Boundary signal type enum for evidence-based splitting.</summary>
public enum BoundarySignalType
{
    PhysicalSeparator = 0,
    BlankPage = 1,
    IdentifierChange = 2,
    FirstPageDetected = 3,
    LastPageDetected = 4,
    NewTitle = 5,
    HeaderFooterChange = 6,
    PageNumberContinuity = 7,
    LayoutChange = 8,
    SemanticContinuity = 9,
    DocumentTypeChange = 10,
    OcrRule = 11,
    BusinessRule = 12,
    AiPrediction = 13,
    StructuredBarcode = 14,
    StructuredText = 15,
    ManualBreak = 16,
    DuplexBlankBack = 17,
    FixedPageCount = 18
}

/// <summary>Utility decision per boundary signal.</summary>
public enum SignalDecision
{
    HardSplit = 0,
    HardKeep = 1,
    SoftSignal = 2,
    Review = 3,
    /// <summary>
    /// Break, Split, Accept and TreatAsStrongBreak all equal HardSplit (0). TreatAsContent equals
    /// HardKeep (1).
    /// </summary>
    Break = HardSplit,
    Split = HardSplit,
    Accept = HardSplit,
    TreatAsStrongBreak = HardSplit,
    TreatAsContent = HardKeep
}

/// <summary>Action for a separator sheet.</summary>
public enum SeparatorAction
{
    DocStart = 0,
    DocType = 1,
    Metadata = 2,
    Control = 3,
    StartDocument = DocStart,
    StartDocumentWithType = DocType,
    BeginRecord = Metadata,
    ControlCommand = Control,
    NewDocument = DocStart,
    /// <summary>
    /// KeepNextPage is pinned at 4, past Control (3).
    /// </summary>
    KeepNextPage = 4
}

/// <summary>Disposition for the separator page.</summary>
public enum SeparatorDisposition
{
    Exclude = 0,
    AttachBefore = 1,
    AttachAfter = 2,
    KeepSeparate = 3,
    /// <summary>
    /// KeepInNewDoc is AttachAfter (2) and KeepInPreviousDoc is AttachBefore (1).
    /// </summary>
    Discard = Exclude,
    Embedded = Exclude,
    IgnoreForGrouping = Exclude,
    KeepInNewDoc = AttachAfter,
    KeepInPreviousDoc = AttachBefore,
    ContentOnly = 4
}

/// <summary>Strategy for detecting breaks in a stream.</summary>
public enum BreakDetectionTier
{
    PhysicalSeparator = 0,
    StructuredText = 1,
    IdentityChange = 2,
    Structural = 3,
    AiModel = 4,
    Operator = 5,
    /// <summary>
    /// Ocr equals StructuredText (1).
    /// </summary>
    Ocr = StructuredText
}

/// <summary>Archival storage durations.</summary>
public enum StorageDurationType
{
    /// <summary>
    /// Starts at 1, so 0 names no duration.
    /// </summary>
    Permanent = 1,
    Limited = 2
}

/// <summary>Platform license status.</summary>
public enum PlatformLicenseStatus
{
    Draft = 0,
    Available = 1,
    Active = 2,
    Expired = 3,
    Suspended = 4,
    Revoked = 5
}

/// <summary>Release distribution channel.</summary>
public enum ReleaseChannel
{
    Stable = 0,
    Beta = 1,
    Internal = 2,
    Test = 3
}

/// <summary>Repository status lifecycle.</summary>
public enum RepositoryStatus
{
    None = 0,
    Published = 1,
    Archived = 2,
    /// <summary>
    /// Draft, Unpublished and ReadyForUpload are None (0). Uploaded, Ingested, Protocolized and
    /// Formalized are Published (1). VerifiedRemoteExists is Archived (2).
    /// </summary>
    Draft = None,
    Unpublished = None,
    SentToRepository = 3,
    Returned = 4,
    Active = 5,
    Disconnected = 6,
    Uploaded = Published,
    Ingested = Published,
    ReadyForUpload = None,
    VerifiedRemoteExists = Archived,
    ReadyForResplit = 7,
    Indexed = 8,
    ReviewRequired = 9,
    Protocolized = Published,
    Formalized = Published,
    Authentic = 12,
    Floating = 13,
    Other = 14
}

/// <summary>Release package type (Velopack artifact kind).</summary>
public enum ReleasePackageType
{
    VelopackReleaseManifest = 0,
    VelopackPackage = 1,
    FullInstaller = 2,
    DeltaPackage = 3
}

/// <summary>Builder license model type.</summary>
public enum LicenseType
{
    Perpetual = 0,
    Subscription = 1,
    Trial = 2,
    ScannerBundled = 3,
    PageQuota = 4
}

// Retention, disposal, and data-subject-rights enums.

/// <summary>Category of a data-subject request — the Turkish KVKK Md. 11 rights plus the
/// general-privacy-regulation ward's added ones (portability/restriction/objection).</summary>
public enum DsrRequestType
{
    /// <summary>Right of access (KVKK Md. 11/b).</summary>
    Access = 1,
    /// <summary>Right to rectification (KVKK Md. 11/d).</summary>
    Rectification = 2,
    /// <summary>Right to erasure/destruction — honoured subject to legal-hold and the principle of
    /// storage limitation (KVKK Md. 5/4, 7; "right to be forgotten" equivalent).</summary>
    Erasure = 3,
    /// <summary>A request to restrict processing — a "ward" right, recorded even where the data is
    /// still needed for legitimate reasons.</summary>
    Restriction = 4,
    /// <summary>A general objection — a "ward" right (contractual/legal bases typically preclude an
    /// outright objection, so this is recorded and reasoned rather than auto-granted).</summary>
    Objection = 5,
    /// <summary>General-privacy-regulation-style data portability — export in a machine-readable
    /// format, complementing a human-readable access export where one is also fulfilled.</summary>
    DataPortability = 6
}

/// <summary>The DSR lifecycle state. The statutory clock starts at Pending (KVKK: 30 days).</summary>
public enum DsrRequestStatus
{
    /// <summary>
    /// Starts at 1, so 0 names no state. Fulfilled equals Completed (4).
    /// </summary>
    Pending = 1,
    Approved = 2,
    InProgress = 3,
    Completed = 4,
    Rejected = 5,
    Fulfilled = Completed
}

/// <summary>Overall incident severity, informing the 72-hour authority-notification deadline.</summary>
public enum IncidentSeverity { Low = 1, Medium = 2, High = 3, Critical = 4 }

/// <summary>The incident's lifecycle status.</summary>
public enum IncidentStatus
{
    /// <summary>
    /// Reported equals ReportedToAuthorities (4).
    /// </summary>
    Detected = 1,
    Investigating = 2,
    Contained = 3,
    ReportedToAuthorities = 4,
    Resolved = 5,
    Closed = 6,
    Reported = ReportedToAuthorities
}

/// <summary>The device activation lifecycle state.</summary>
public enum DeviceActivationStatus { Activated = 0, Deactivated = 1, Blocked = 2, Active = Activated }
