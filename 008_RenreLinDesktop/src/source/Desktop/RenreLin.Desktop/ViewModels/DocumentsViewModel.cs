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
            if (SelectedDocument == null) return;
            var doc = SelectedDocument.Document;
            IsLoading = true;
            StatusText = LocalizationService.Instance["Dv.S088"];
            try
            {
                var changedFields = new List<string>();
                if ((doc.Tags ?? string.Empty) != (DocumentTags ?? string.Empty)) changedFields.Add($"Tags: '{doc.Tags}' → '{DocumentTags}'");
                if ((doc.Notes ?? string.Empty) != (DocumentNotes ?? string.Empty)) changedFields.Add(LocalizationService.Instance["Dv.S020"]);
                doc.Tags = DocumentTags;
                doc.Notes = DocumentNotes;
                // QT-006: gán trạng thái chứng thực nếu người dùng chọn
                if (DocumentRepoStatus == RepositoryStatus.Authentic || DocumentRepoStatus == RepositoryStatus.Floating)
                    doc.RepositoryStatus = DocumentRepoStatus;
                await _documentRepository.UpdateAsync(doc);

                if (SelectedDocumentMetadata != null)
                {
                    foreach (var metaVal in SelectedDocumentMetadata)
                    {
                        var fieldDefId = metaVal.FieldDefinitionId != Guid.Empty
                            ? metaVal.FieldDefinitionId
                            : metaVal.FieldDefinition?.Id ?? Guid.Empty;
                        var fieldLabel = metaVal.FieldDefinition?.Label ?? LocalizationService.Instance["Dv.S050"];

                        if (fieldDefId != Guid.Empty)
                        {
                            var existing = await _context.DocumentMetadataValues
                                .FirstOrDefaultAsync(m => m.DocumentId == doc.Id && m.FieldDefinitionId == fieldDefId);
                            var newVal = metaVal.Value ?? string.Empty;
                            if (existing != null)
                            {
                                var oldVal = existing.Value ?? string.Empty;
                                if (oldVal != newVal)
                                {
                                    changedFields.Add($"{fieldLabel}: '{oldVal}' → '{newVal}'");
                                    existing.Value = newVal;
                                    existing.UpdatedAt = DateTime.UtcNow;
                                    _context.Entry(existing).State = EntityState.Modified;
                                }
                            }
                            else if (!string.IsNullOrEmpty(newVal))
                            {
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

                await _context.SaveChangesAsync();

                // Auto-create new version with the updated metadata.
                if (doc.RepositoryStatus != RepositoryStatus.Other)
                {
                    var updatedMeta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var m in SelectedDocumentMetadata)
                    {
                        var label = m.FieldDefinition?.Label;
                        if (!string.IsNullOrWhiteSpace(label))
                            updatedMeta[label] = m.Value ?? string.Empty;
                    }
                    var descBase = string.IsNullOrWhiteSpace(NewVersionComment) ? LocalizationService.Instance["Dv.S016"] : NewVersionComment.Trim();
                    var desc = changedFields.Count > 0
                        ? $"{descBase} ({string.Join("; ", changedFields.Take(5))}{(changedFields.Count > 5 ? LocalizationService.Instance.Format("DvI.T063", [changedFields.Count - 5]) : "")})"
                        : descBase;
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
                SelectedDocument = Documents.FirstOrDefault(d => d.Document.Id == savedId);
                System.Windows.MessageBox.Show(
                    LocalizationService.Instance.Format("DvI.T064", [doc.Title ?? doc.Code]),
                    LocalizationService.Instance["Dv.S051"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                RenreLin.Shared.ExceptionDiagnostics.Log("Lưu thông tin hồ sơ", ex);
                StatusText = LocalizationService.Instance.Format("DvI.T065", [RenreLin.Shared.ExceptionDiagnostics.GetInnermostMessage(ex)]);
                System.Windows.MessageBox.Show(
                    LocalizationService.Instance.Format("DvI.T066", [RenreLin.Shared.ExceptionDiagnostics.GetInnermostMessage(ex)]),
                    LocalizationService.Instance["Dv.S044"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>QT-004: Mở dialog ký số tài liệu — hiển thị danh sách provider, thông tin chữ ký hiện có, và thông số tọa độ ký embedded.</summary>
        [UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with RequiresUnreferencedCodeAttribute are not compatible with trimming", Justification = "WPF binding over view model properties: RelayCommand/dialog binding is used; this desktop app does not trim.")]
        [UnconditionalSuppressMessage("AOT", "IL3050", Justification = "WPF binding over view model properties is used; this desktop app is not compiled with Native AOT.")]
        private async Task ExecuteSignDocumentAsync()
        {
            if (SelectedDocument == null || SelectedVersion == null) return;

            IsLoading = true;
            try
            {
                // 1. Lấy danh sách provider khả dụng
                var providers = await _providerRegistry.GetAllProvidersAsync();
                var availableProviders = new List<RenreLin.Signing.Abstractions.ISignatureProvider>();
                foreach (var p in providers)
                    if (p is RenreLin.Signing.Abstractions.ISignatureProvider sp)
                        availableProviders.Add(sp);

                // 2. Lấy file chính của version (không phải VESSEL — đó là tệp cục ký để lưu trữ, không hiển thị)
                var mainFile = SelectedVersion.Files
                    .FirstOrDefault(f => !f.IsSigned && f.FileRole != "VESSEL"
                        && (f.FileRole == "MAIN" || f.FileFormat == "Pdf"));

                // 3. Chuẩn bị signing parameters
                var firstSigner = SelectedVersion.Signatures?.FirstOrDefault();

                // 4. Mở dialog — tách ViewModel khỏi View
                using var dialogLoggerFactory = LoggerFactory.Create(b => b.AddDebug());
                var signVm = new SignDocumentDialogViewModel(
                    availableProviders,
                    this,
                    mainFile,
                    SelectedDocument.Document.Title ?? SelectedDocument.Document.Code,
                    firstSigner,
                    dialogLoggerFactory.CreateLogger<SignDocumentDialogViewModel>());
                await signVm.InitializeAsync();

                var dialog = new System.Windows.Window { Content = new Views.Pages.SignDocumentDialog(signVm), SizeToContent = System.Windows.SizeToContent.WidthAndHeight, Owner = System.Windows.Application.Current.MainWindow };
                if (dialog.ShowDialog() != true) return;

                IsLoading = true;

                var selectedProvider = signVm.SelectedProvider;
                if (selectedProvider == null || selectedProvider.CredentialSource == RenreLin.Signing.Abstractions.CredentialSource.SystemPki)
                {
                    System.Windows.MessageBox.Show(
                        LocalizationService.Instance["Dv.S026"],
                        LocalizationService.Instance["Dv.S038"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                if (string.IsNullOrWhiteSpace(dialog.SignatureImageBase64))
                {
                    System.Windows.MessageBox.Show(LocalizationService.Instance["Dv.S057"],
                        LocalizationService.Instance["Dv.S038"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // Truyền tọa độ ký embedded từ dialog
                string extraJson = $"{{\"pageIndex\":{dialog.PageIndex},\"pageNumber\":{dialog.DisplayPage},\"posX\":{dialog.PosX},\"posY\":{dialog.PosY},\"sigW\":{dialog.SigW},\"sigH\":{dialog.SigH}}}";

                var signParams = await PrepareSigningParametersAsync(
                    dialog.Signer,
                    dialog.SignatureImageBase64,
                    extraJson,
                    dialog.UsedLicenseIds,
                    (decimal)dialog.PosX,
                    (decimal)dialog.PosY,
                    dialog.PageIndex + 1,
                    (decimal)dialog.SigW,
                    (decimal)dialog.SigH);

                var signedInfo = await selectedProvider.SignDocumentAsync(signParams);

                // Lưu SignedDocumentInfo
                var sigEntry = new DocumentSignature
                {
                    Id = Guid.NewGuid(),
                    DocumentVersionId = SelectedVersion.Id,
                    CredentialId = signedInfo.CredentialId,
                    SignerName = signParams.Signer.FullName.NullIfEmpty(),
                    SignerTitle = signParams.Signer.Title.NullIfEmpty(),
                    ProviderCode = signedInfo.PluginProviderCode,
                    SignatureType = signedInfo.CredentialSource == RenreLin.Signing.Abstractions.CredentialSource.SystemPki
                        ? RenreLin.Domain.Enums.SignatureCategory.SYSTEM_PKI
                        : RenreLin.Domain.Enums.SignatureCategory.PROVIDER_SIGNATURE,
                    SignedHash = signedInfo.SignedHash,
                    Timestamp = signedInfo.SignedAt,
                    SignedFileHash = signedInfo.SignedPdfHash,
                    CertificateInfo = $"{signedInfo.CertSubject}|{signedInfo.CertIssuer}|{signedInfo.CertSerial}|{signedInfo.CertNotAfter:O}",
                    CreatedAt = signedInfo.SignedAt,
                    UpdatedAt = DateTime.UtcNow,
                    ExternalPayload = signedInfo.ExternalPayload
                };
                _context.DocumentSignatures.Add(sigEntry);

                if (mainFile != null)
                {
                    var signedFile = _pdfSignatureService.CreateSignedClone(mainFile, signedInfo.SignedPdfPath);
                    signedFile.MarkAsSigned();
                    _context.DocumentVersionFiles.Add(signedFile);
                }

                await _context.SaveChangesAsync();

                SignedPdfPathRequested?.Invoke(signedInfo.SignedPdfPath);
                StatusText = LocalizationService.Instance["Dv.S013"];
            }
            catch (Exception ex)
            {
                RenreLin.Shared.ExceptionDiagnostics.Log("Ký số tài liệu", ex);
                StatusText = LocalizationService.Instance.Format("DvI.T067", [RenreLin.Shared.ExceptionDiagnostics.GetInnermostMessage(ex)]);
                System.Windows.MessageBox.Show(
                    LocalizationService.Instance.Format("DvI.T068", [RenreLin.Shared.ExceptionDiagnostics.GetInnermostMessage(ex)]),
                    LocalizationService.Instance["Dv.S007"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
