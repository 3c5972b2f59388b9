/*
 * Holds session-wide state shared across the app: the current project and batch, navigation
 * targets, a few UI hints, and the set of open modal dialogs. Modal tracking is keyed by string
 * and reports only transitions between none open and some open.
 */
using System;
using System.Collections.Generic;
using RenreLin.Domain.Entities;

namespace RenreLin.Services;

public class ActiveSessionService
{
    public Project? CurrentProject { get; set; }
    public Batch? CurrentBatch { get; set; }
    public Guid? TargetPageId { get; set; }
    public Guid? TargetDocumentId { get; set; }
    public Guid? LastSelectedDocumentId { get; set; }
    public string? InitialDocumentQuickFilter { get; set; }
    public int? TargetWorkspaceTab { get; set; }
    public bool AutoOpenCreateProjectDialog { get; set; }

    /// <summary>
    /// Each key counts once, so opening the same key twice and then closing it once leaves it
    /// closed.
    /// </summary>
    private readonly HashSet<string> _activeModals = new();

    public bool IsModalOpen
    {
        get
        {
            lock (_activeModals)
            {
                return _activeModals.Count > 0;
            }
        }
    }

    public event Action<bool>? ModalStateChanged;

    /// <summary>
    /// The count is read before and after the change inside the lock, and the event is raised
    /// outside it, only when the overall open state flips.
    /// </summary>
    public void SetModalState(string modalKey, bool isOpen)
    {
        bool wasOpen;
        bool isNowOpen;

        lock (_activeModals)
        {
            wasOpen = _activeModals.Count > 0;
            if (isOpen)
            {
                _activeModals.Add(modalKey);
            }
            else
            {
                _activeModals.Remove(modalKey);
            }
            isNowOpen = _activeModals.Count > 0;
        }

        if (wasOpen != isNowOpen)
        {
            ModalStateChanged?.Invoke(isNowOpen);
        }
    }

    /// <summary>
    /// Drops every key and raises false only if something was open, so calling it with nothing open
    /// fires no event.
    /// </summary>
    public void ResetModals()
    {
        bool wasOpen;
        lock (_activeModals)
        {
            wasOpen = _activeModals.Count > 0;
            _activeModals.Clear();
        }

        if (wasOpen)
        {
            ModalStateChanged?.Invoke(false);
        }
    }
}
