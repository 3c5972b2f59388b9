/*
 * Nested helper types for the scan workspace view model: display options, a pair of counters, undo
 * entries with async actions, and a document-page key.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Domain.Enums;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    public class NamingModeOption
    {
        public PageNamingMode Mode { get; set; }
        public string DisplayText { get; set; } = string.Empty;
    }

    public class NamingRuleOption
    {
        public string Rule { get; set; } = string.Empty;
        public string DisplayText { get; set; } = string.Empty;
    }

    private sealed class ScanStatisticsPersistState
    {
        /// <summary>
        /// Plain fields rather than properties, so they can be passed by reference.
        /// </summary>
        public long Assigned;
        public long Persisted;
    }

    // --- Undo/Redo ---
    private sealed class UndoEntry
    {
        public UndoEntryKind Kind { get; init; }
        public Guid PageId { get; init; }
        public string Description { get; init; } = string.Empty;
        /// <summary>
        /// Undo and Redo have no default, so they stay null unless the initializer sets them.
        /// </summary>
        public Func<Task> Undo { get; init; }
        public Func<Task> Redo { get; init; }
    }

    /// <summary>
    /// Record struct equality makes layouts with the same document id and page number equal and
    /// hash alike.
    /// </summary>
    private readonly record struct PageLayout(Guid DocumentId, int PageNumber);
}
