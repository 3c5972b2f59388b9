/*
 * Saves the user's edits to the selected document. Tags, notes and a chosen repository status are
 * written through the document repository first. Then each bound metadata value is inserted or
 * updated on the shared EF context, and all of them are committed in one SaveChangesAsync call.
 * While comparing old and new values, readable "label: 'old' → 'new'" entries are collected;
 * unless the document's status is Other, these form the description of a new version created
 * through the repository service. Finally the list is reloaded and the same document is reselected
 * by id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;

namespace RenreLin.ViewModels
{
    public partial class DocumentsViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable
    {
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        [UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with RequiresUnreferencedCodeAttribute are not compatible with trimming", Justification = "WPF binding over view model properties is used; this desktop app does not trim.")]
        [UnconditionalSuppressMessage("AOT", "IL3050", Justification = "WPF binding over view model properties is used; this desktop app is not compiled with Native AOT.")]
        public async Task SaveChangesAsync()
        {
            // With nothing selected the command returns before IsLoading or StatusText are
            // touched.
            if (SelectedDocument == null) return;
            var doc = SelectedDocument.Document;
            IsLoading = true;
            StatusText = LocalizationService.Instance["Dv.S088"];
            try
            {
                var changedFields = new List<string>();
                // Null and empty count as equal here, so changing null tags to "" records nothing;
                // the tag entry shows old and new text, while a notes change adds only a localized
                // label.
                if ((doc.Tags ?? string.Empty) != (DocumentTags ?? string.Empty)) changedFields.Add($"Tags: '{doc.Tags}' → '{DocumentTags}'");
                if ((doc.Notes ?? string.Empty) != (DocumentNotes ?? string.Empty)) changedFields.Add(LocalizationService.Instance["Dv.S020"]);
                doc.Tags = DocumentTags;
                doc.Notes = DocumentNotes;
                // Gán trạng thái chứng thực nếu người dùng chọn
                if (DocumentRepoStatus == RepositoryStatus.Authentic || DocumentRepoStatus == RepositoryStatus.Floating)
                    doc.RepositoryStatus = DocumentRepoStatus;
                // The document row is written before any metadata is processed; the status is only
                // overwritten for Authentic or Floating, so any other selection keeps the stored
                // status.
                await _documentRepository.UpdateAsync(doc);

                if (SelectedDocumentMetadata != null)
                {
                    foreach (var metaVal in SelectedDocumentMetadata)
                    {
                        // Falls back to the navigation's Id when the foreign key is unset; a value
                        // with neither is skipped by the check below.
                        var fieldDefId = metaVal.FieldDefinitionId != Guid.Empty
                            ? metaVal.FieldDefinitionId
                            : metaVal.FieldDefinition?.Id ?? Guid.Empty;
                        var fieldLabel = metaVal.FieldDefinition?.Label ?? LocalizationService.Instance["Dv.S050"];

                        if (fieldDefId != Guid.Empty)
                        {
                            // One query per metadata value, matching the stored row on the
                            // document and field pair.
                            var existing = await _context.DocumentMetadataValues
                                .FirstOrDefaultAsync(m => m.DocumentId == doc.Id && m.FieldDefinitionId == fieldDefId);
                            var newVal = metaVal.Value ?? string.Empty;
                            if (existing != null)
                            {
                                var oldVal = existing.Value ?? string.Empty;
                                // Both sides are normalized to empty, so a stored null and a new
                                // "" compare equal and no update or change entry is produced.
                                if (oldVal != newVal)
                                {
                                    changedFields.Add($"{fieldLabel}: '{oldVal}' → '{newVal}'");
                                    existing.Value = newVal;
                                    existing.UpdatedAt = DateTime.UtcNow;
                                    // Marks the whole entity as modified so the commit below
                                    // writes it.
                                    _context.Entry(existing).State = EntityState.Modified;
                                }
                            }
                            else if (!string.IsNullOrEmpty(newVal))
                            {
                                // Reached only for a non-empty value, so blank fields without a
                                // stored row never get one.
                                changedFields.Add($"{fieldLabel}: '' → '{newVal}'");
                                var newMeta = new DocumentMetadataValue
                                {
                                    Id = Guid.NewGuid(),
                                    DocumentId = doc.Id,
                                    FieldDefinitionId = fieldDefId,
                                    Value = newVal,
                                    CreatedAt = DateTime.UtcNow
                                };
                                _context.DocumentMetadataValues.Add(newMeta);
                            }
                        }
                    }
                }

                // Commits every metadata insert and update tracked on the context in a single
                // call.
                await _context.SaveChangesAsync();

                // Auto-create new version with the updated metadata.
                if (doc.RepositoryStatus != RepositoryStatus.Other)
                {
                    // Keys ignore case, so labels differing only by case collapse and the later
                    // value wins; values without a label are left out.
                    var updatedMeta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var m in SelectedDocumentMetadata)
                    {
                        var label = m.FieldDefinition?.Label;
                        if (!string.IsNullOrWhiteSpace(label))
                            updatedMeta[label] = m.Value ?? string.Empty;
                    }
                    var descBase = string.IsNullOrWhiteSpace(NewVersionComment) ? LocalizationService.Instance["Dv.S016"] : NewVersionComment.Trim();
                    // At most five change entries are listed; with seven changes, five are joined
                    // by "; " and a localized suffix is formatted with the remaining 2.
                    var desc = changedFields.Count > 0
                        ? $"{descBase} ({string.Join("; ", changedFields.Take(5))}{(changedFields.Count > 5 ? LocalizationService.Instance.Format("DvI.T063", [changedFields.Count - 5]) : "")})"
                        : descBase;
                    // Records the OS user name, or a localized default if it is null, with the
                    // label-keyed metadata snapshot.
                    await _repositoryService.CreateNewVersionAsync(
                        doc.Id,
                        desc,
                        Environment.UserName ?? LocalizationService.Instance["Dv.S046"],
                        updatedMeta,
                        null);
                }

                StatusText = LocalizationService.Instance["Dv.S099"];
                await LoadDocumentsAsync();
                var savedId = doc.Id;
                // Reselects by id after the reload; if the document is no longer in the list, the
                // selection becomes null.
                SelectedDocument = Documents.FirstOrDefault(d => d.Document.Id == savedId);
                System.Windows.MessageBox.Show(
                    LocalizationService.Instance.Format("DvI.T064", [doc.Title ?? doc.Code]),
                    LocalizationService.Instance["Dv.S051"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                RenreLin.Shared.ExceptionDiagnostics.Log("Lưu thông tin hồ sơ", ex);
                // Both the status bar and the dialog show only the innermost exception message.
                StatusText = LocalizationService.Instance.Format("DvI.T065", [RenreLin.Shared.ExceptionDiagnostics.GetInnermostMessage(ex)]);
                System.Windows.MessageBox.Show(
                    LocalizationService.Instance.Format("DvI.T066", [RenreLin.Shared.ExceptionDiagnostics.GetInnermostMessage(ex)]),
                    LocalizationService.Instance["Dv.S044"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // Clears the busy flag whether the save succeeded or failed.
                IsLoading = false;
            }
        }
    }
}
