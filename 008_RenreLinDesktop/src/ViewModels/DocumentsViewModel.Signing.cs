/*
 * Signs the selected document's latest PDF through a signing provider chosen in a dialog, then
 * records and shows the result. The command runs a chain of guards: a selection, the license
 * feature, the repository status, available providers, a PDF entry in the newest version, and the
 * file on disk. Each guard ends with a message box and an early return. It then fills a dialog
 * view model with document data and the last saved signing settings, and hands it to the page
 * through RequestShowSignDialog. If the user confirms, it calls the signing service, writes an
 * ActivityLog row, reloads the details and points the viewer at the signed file.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Ocr.Abstractions;
using RenreLin.Shared;
using RenreLin.Signing.Abstractions;
using RenreLin.Signing.Abstractions.Models;

namespace RenreLin.ViewModels;

/// <summary>
/// Visualizador de documentos con vista Web (WebView2) y detalles nativos.
/// </summary>
public partial class DocumentsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Exposed as a generated command. SelectedDocument is read again after each await rather than
    /// captured once, so each later step uses whatever document is selected at that moment.
    /// </summary>
    [RelayCommand]
    private async Task SignDocumentAsync()
    {
        if (SelectedDocument is null)
        {
            return;
        }

        // Digital Signing depende de la licencia; valida antes de abrir el dialog
        if (!_licenseManager.IsFeatureAllowed("DigitalSignature"))
        {
            MessageBox.Show(_licenseManager.GetFeatureLockReason("DigitalSignature"),
                LocalizationService.Instance["Dv.S024"],
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Solo documentos formalizados pueden firmarse
        if (SelectedDocument.RepositoryStatus != RepositoryStatus.Protocolized &&
            SelectedDocument.RepositoryStatus != RepositoryStatus.Formalized)
        {
            MessageBox.Show(LocalizationService.Instance["Dv.S007"],
                LocalizationService.Instance["Dv.S052"],
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Verificar que haya providers disponibles
        var providers = _signingService.GetAvailableProviders();
        // An empty provider list stops here, so the dialog never opens without a choice, and the
        // fallback when pre-selecting a provider always finds one.
        if (providers.Count == 0)
        {
            MessageBox.Show(LocalizationService.Instance["doc2.X02"],
                LocalizationService.Instance["Dv.S030"],
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Buscar el PDF del documento (tipo "PDF" en la última versión)
        var lastVersion = await _context.DocumentVersions
            .Include(v => v.Files)
            .Where(v => v.DocumentId == SelectedDocument.Document.Id)
            .OrderByDescending(v => v.VersionNumber)
            .FirstOrDefaultAsync();

        // Only the highest VersionNumber is examined. If that version has no file typed exactly
        // "PDF", older versions are not searched and the command stops, as it also does when the
        // document has no versions.
        var pdfFile = lastVersion?.Files.FirstOrDefault(f => f.FileType == "PDF");
        if (pdfFile is null)
        {
            MessageBox.Show(LocalizationService.Instance["Dv.S054"],
                LocalizationService.Instance["Dv.S030"],
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var storagePath = await _settingsService.GetDefaultStoragePathAsync();
        // FilePath is stored relative to the configured storage root. The combined absolute path
        // is checked here and also passed to the signing service below.
        var absolutePath = Path.Combine(storagePath, pdfFile.FilePath);

        if (!File.Exists(absolutePath))
        {
            MessageBox.Show(LocalizationService.Instance.Format("DvI.T052", absolutePath),
                LocalizationService.Instance["Dv.S045"],
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // Calcular tamaño del archivo
        var sizeMB = pdfFile.FileSize / (1024.0 * 1024.0);
        // Chooses the unit by size: 1,572,864 bytes is 1.5 MB and shows "1.50 MB", while 512,000
        // bytes is about 0.49 MB and shows "500.0 KB".
        var sizeText = sizeMB >= 1.0
            ? $"{sizeMB:N2} MB"
            : $"{pdfFile.FileSize / 1024.0:N1} KB";

        var viewModel = new SignDocumentDialogViewModel
        {
            DocumentCode = SelectedDocument.DocumentCode,
            DocumentTitle = SelectedDocument.Title,
            PdfFileName = pdfFile.FileName,
            PdfFileSizeText = sizeText,
            AvailableProviders = new ObservableCollection<ISignatureProvider>(providers)
        };

        // Pre-cargar última configuración usada (proveedor + teléfono + apariencia + imagen por defecto)
        var defaultProviderName = await _settingsService.GetValueAsync("DigitalSigning:Provider");
        // Prefers the provider saved under DigitalSigning:Provider. A missing setting, or a name
        // no longer offered, falls back to the first available provider.
        viewModel.SelectedProvider = providers.FirstOrDefault(p => p.ProviderName == defaultProviderName)
                                     ?? providers.FirstOrDefault();

        var defaultPhone = await _settingsService.GetValueAsync("DigitalSigning:SignerPhone");
        if (!string.IsNullOrWhiteSpace(defaultPhone))
        {
            viewModel.SignerCaIdentifier = defaultPhone;
        }

        var appearanceMode = await _settingsService.GetValueAsync("DigitalSigning:AppearanceMode");
        if (!string.IsNullOrWhiteSpace(appearanceMode))
        {
            // The saved mode is matched against localized labels by substring and against the
            // fixed names Invisible and VisibleCustom. Any other non-empty value selects the first
            // mode, and an empty setting leaves the dialog's own default. This relies on
            // VisibilityModes holding at least three entries in this order.
            if (appearanceMode.Contains(LocalizationService.Instance["Dv.S111"]) ||
                appearanceMode.Equals("Invisible", StringComparison.OrdinalIgnoreCase))
            {
                viewModel.SelectedVisibilityMode = viewModel.VisibilityModes[1];
            }
            else if (appearanceMode.Contains(LocalizationService.Instance["Dv.S056"]) ||
                     appearanceMode.Equals("VisibleCustom", StringComparison.OrdinalIgnoreCase))
            {
                viewModel.SelectedVisibilityMode = viewModel.VisibilityModes[2];
            }
            else
            {
                viewModel.SelectedVisibilityMode = viewModel.VisibilityModes[0];
            }
        }

        var defaultImagePath = await _settingsService.GetValueAsync("DigitalSigning:ImagePath");
        // A saved image path is used only if the file still exists, so a moved or deleted image
        // leaves the field at its default.
        if (!string.IsNullOrWhiteSpace(defaultImagePath) && File.Exists(defaultImagePath))
        {
            viewModel.SignatureImagePath = defaultImagePath;
        }

        // Abrir dialog (delegado a la Page)
        if (RequestShowSignDialog is null)
        {
            MessageBox.Show(LocalizationService.Instance["Documents.SignDialogNotInit"],
                LocalizationService.Instance["Common.Error"],
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // The page shows the dialog and returns the chosen parameters, or null on cancel. Nothing
        // has been changed yet, so a plain return is enough.
        var parameters = await RequestShowSignDialog(viewModel);
        if (parameters is null)
        {
            return; // usuario canceló
        }

        // IsLoading is set only after the dialog closes, and the finally block resets it whether
        // signing, saving the log or refreshing fails.
        IsLoading = true;
        StatusText = LocalizationService.Instance.Format("Documents.SigningStatusFormat", parameters.ProviderName);

        try
        {
            // Firmar
            var signerName = Environment.UserName ?? LocalizationService.Instance["Documents.SignerAdministrator"];
            // Signing uses the provider name, signer identifier and options returned by the
            // dialog, not the pre-filled view model values. The operating-system user name is
            // passed as the signer name.
            var signedInfo = await _signingService.SignDocumentAsync(
                pdfFile,
                parameters.ProviderName,
                parameters.SignerCaIdentifier,
                parameters.Options,
                signerName: signerName,
                absolutePdfPath: absolutePath);

            // Audit log
            var logEntity = new ActivityLog
            {
                Id = Guid.NewGuid(),
                Category = "Repository",
                Action = "SignDocument",
                Description = LocalizationService.Instance.Format("DvI.T053", SelectedDocument.DocumentCode, signedInfo.ProviderName, signedInfo.SignerName),
                EntityId = SelectedDocument.Document.Id,
                EntityType = "Document",
                Data = JsonSerializer.Serialize(new
                {
                    signedInfo.SignerName,
                    signedInfo.ProviderName,
                    signedInfo.TransactionId,
                    signedInfo.SignedAt,
                    signedInfo.CertificateThumbprint
                }),
                CreatedAt = DateTime.UtcNow
            };
            _context.ActivityLogs.Add(logEntity);
            // This point is reached only after signing returned. If signing throws, no log row is
            // added, and errors from saving or refreshing go to the same catch as signing errors.
            await _context.SaveChangesAsync();

            StatusText = LocalizationService.Instance.Format("DvI.T054", signedInfo.SignerName);

            // Refrescar detalles del documento
            await LoadDocumentDetailsAsync(SelectedDocument.Document);

            // Forzar re-abrir del PDF firmado en el viewer (deselect/reselect para forzar reload)
            SelectedPdfPath = null;
            SelectedPdfPath = signedInfo.SignedFilePath;

            // Same MB/KB formatting as above, applied to the signed file size reported by the
            // service.
            var sizeMBSigned = signedInfo.FileSizeBytes / (1024.0 * 1024.0);
            var sizeTextSigned = sizeMBSigned >= 1.0
                ? $"{sizeMBSigned:N2} MB"
                : $"{signedInfo.FileSizeBytes / 1024.0:N1} KB";

            MessageBox.Show(
                LocalizationService.Instance["DvI2.T002"] +
                LocalizationService.Instance.Format("DvI.T055", SelectedDocument.DocumentCode) +
                LocalizationService.Instance.Format("DvI.T056", signedInfo.ProviderName) +
                LocalizationService.Instance.Format("DvI.T057", signedInfo.SignerName) +
                LocalizationService.Instance.Format("DvI.T058", signedInfo.SignedAt) +
                LocalizationService.Instance.Format("DvI.T059", signedInfo.TransactionId) +
                LocalizationService.Instance.Format("DvI.T060", sizeTextSigned),
                LocalizationService.Instance["Dv.S031"],
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any exception from signing, saving or refreshing lands here. Its message goes to the
            // status bar and into a dialog with extra localized guidance lines.
            StatusText = LocalizationService.Instance.Format("DvI.T061", ex.Message);
            MessageBox.Show(LocalizationService.Instance.Format("DvI.T062", ex.Message) +
                            LocalizationService.Instance["DvI2.T003"] +
                            LocalizationService.Instance["DvI2.T004"] +
                            LocalizationService.Instance["DvI2.T005"] +
                            LocalizationService.Instance["DvI2.T006"],
                            LocalizationService.Instance["Dv.S043"],
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }
}
