using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;

namespace RenreLin.Domain.Entities;

/// <summary>An organisation whose batches are separated by its own definitions, layouts and rules.</summary>
public class Organization : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// New organisations start active unless this is set to false.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>A client of an organisation: its code is a separator barcode that the organisation knows.</summary>
public class OrganizationClient : BaseEntity
{
    public Guid OrganizationId { get; set; }
    public string Code { get; set; } = string.Empty;
}

/// <summary>An employee of an organisation: its code is a separator barcode that the organisation knows.</summary>
public class OrganizationEmployee : BaseEntity
{
    public Guid OrganizationId { get; set; }
    public string Code { get; set; } = string.Empty;
}

/// <summary>A kind of batch an organisation scans, and the layout its pages are separated by.</summary>
public class BatchDefinition : BaseEntity
{
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Nullable: a batch definition may exist with no separation layout.
    /// </summary>
    public Guid? SeparationLayoutId { get; set; }
}

/// <summary>How a batch's pages are cut into documents; its rules name the texts that start one.</summary>
public class SeparationLayout : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// SeparatorSheet is the same value (1) as PhysicalSeparatorOnly, which is also the
    /// SeparationProfile default.
    /// </summary>
    public SeparationMethodType MethodType { get; set; } = SeparationMethodType.SeparatorSheet;
    public int FixedPageCount { get; set; }
    public bool BlankPageAsSeparator { get; set; }
}

/// <summary>A text that starts a new document under a layout, grouped by the rule's name.</summary>
public class SeparationRule : BaseEntity
{
    public Guid SeparationLayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Keyword { get; set; } = string.Empty;
}

/// <summary>Documents of an organisation that are merged: a page showing one of them stays with the page before.</summary>
public class MergeGroup : BaseEntity
{
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>A document of a merge group, known by a text on its pages.</summary>
public class MergeDocument : BaseEntity
{
    public Guid MergeGroupId { get; set; }
    public string Keyword { get; set; } = string.Empty;
}

/// <summary>An organisation's default scan profile, and the batch definition that a scan with it applies.</summary>
public class DefaultSeparationProfile : BaseEntity
{
    public Guid OrganizationId { get; set; }
    public Guid ScanProfileId { get; set; }
    /// <summary>
    /// Nullable: a default profile may name no batch definition, so a scan with it then applies
    /// none.
    /// </summary>
    public Guid? BatchDefinitionId { get; set; }
}
