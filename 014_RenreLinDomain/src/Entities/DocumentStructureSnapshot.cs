/*
 * A plain data shape that does not derive from BaseEntity, describing one document's group key,
 * sort order, archive flag and ordered page ids.
 */
namespace RenreLin.Domain.Entities;

public class DocumentStructureSnapshot
{
    public Guid DocumentId { get; set; }
    public string? GroupKey { get; set; }
    public int SortOrder { get; set; }
    public bool IsArchived { get; set; }
    public List<Guid> OrderedPageIds { get; set; } = new List<Guid>();
}
