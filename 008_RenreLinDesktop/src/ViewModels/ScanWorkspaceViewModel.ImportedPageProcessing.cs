/*
 * Processes one imported page in the background and updates the UI when it is done. It waits for a
 * slot on the shared processing semaphore and resolves its services from a fresh DI scope. It then
 * reloads the page and document entities and chooses between three paths: keep the original, run
 * the full image pipeline, or only make a thumbnail. After that it runs OCR, metadata extraction
 * and the name suggestion in that order when they are enabled and licensed; otherwise it marks OCR
 * as disabled. BackfillImportedPageUi separately adds the page's view model to the flat page list
 * and to its document node, and keeps counts and selection in step.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Barcode;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Imaging;
using RenreLin.License;
using RenreLin.Ocr.Abstractions;
using RenreLin.Pdf;
using RenreLin.Sync;
using RenreLin.Worker;
using OcrResult = RenreLin.Ocr.Abstractions.OcrResult;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenreLin.Domain.Enums;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
	private async Task ProcessAndOcrImportedPageAsync(
			   System.Guid pageId,
			   string storagePath,
			   string batchCode,
			   System.Windows.Threading.Dispatcher dispatcher,
			   PageViewModel pageVm,
			   Document doc,
			   bool preserveOriginal,
			   string originalFileName,
			   CancellationTokenSource linkedImportPageCts)
	{
		// The method takes ownership of the linked source and disposes it on exit, so the caller
		// must not dispose or reuse it afterwards.
		using var importPageCts = linkedImportPageCts;
		var token = importPageCts.Token;
		// This flag records whether WaitAsync succeeded, so that a cancellation while waiting does
		// not make the finally block release a slot that was never taken.
		var semaphoreAcquired = false;
		try
		{
			await _processingSemaphore.WaitAsync(token);
			semaphoreAcquired = true;
			token.ThrowIfCancellationRequested();

			// Each page gets its own scope, so concurrently processed pages do not share
			// repository or service instances.
			using (var scope = _scopeFactory.CreateScope())
			{
				var pipeline = scope.ServiceProvider.GetRequiredService<ImageProcessingService>();
				var ocr = scope.ServiceProvider.GetRequiredService<OcrService>();
				var metadataService = scope.ServiceProvider.GetRequiredService<MetadataService>();
				var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();
				var docRepo = scope.ServiceProvider.GetRequiredService<IDocumentRepository>();

				// Both entities are reloaded from storage. If either one is missing, all
				// processing is skipped, but the UI refresh after the scope still runs.
				var docEntity = await docRepo.GetByIdAsync(doc.Id, token);
				var pageEntity = await pageRepo.GetByIdAsync(pageId, token);

				if (pageEntity != null && docEntity != null)
				{
					if (preserveOriginal)
					{
						token.ThrowIfCancellationRequested();
						// If no profile is found, a default ProcessingProfile is used; the
						// auto-process path below uses the other getter and has no such fallback.
						var profile = SafeGetProcessingProfileForSelectedScanProfile() ?? new ProcessingProfile();
						await pipeline.ProcessImportedPagePreservingOriginalAsync(
							pageEntity,
							storagePath,
							batchCode,
							profile,
							IsAutoRotateEnabled,
							token);
					}
					else if (IsAutoProcessEnabled)
					{
						token.ThrowIfCancellationRequested();
						var profile = GetProcessingProfileForSelectedScanProfile();
						await pipeline.ProcessPageAsync(
							pageEntity,
							storagePath,
							batchCode,
							profile,
							true,
							token);
					}
					else
					{
						// Không tự xử lý ảnh: tạo thumbnail từ ảnh gốc nhưng không sinh ảnh đã xử lý hóa bản ghi page snapshot
						var thumbsDir = _storageService.GetThumbnailsPath(storagePath, batchCode);
						var imgPipeline = new ImagePipeline();
						// Without auto-processing, the processed path and steps are cleared, so
						// the page refers only to its original image.
						pageEntity.ProcessedFilePath = null;
						pageEntity.ProcessingStepsJson = null;
						// A thumbnail failure does not stop the save; ThumbnailPath then keeps
						// whatever value it had before.
						try
						{
							pageEntity.ThumbnailPath = imgPipeline.GenerateThumbnail(pageEntity.OriginalFilePath, thumbsDir);
						}
						catch { }
						await pageRepo.UpdateAsync(pageEntity);
					}

					// Chạy OCR theo chu trình: OCR -> Metadata -> Tên
					if (IsAutoOcrEnabled && (_licenseManager.IsFeatureAllowed("OcrBasic") || _licenseManager.IsFeatureAllowed("OcrPaddle")))
					{
						// This path runs only when auto-OCR is on and at least one of the two OCR
						// features is licensed; otherwise the else branch records Disabled.
						token.ThrowIfCancellationRequested();
						var ocrProfile = GetOcrProfileForSelectedScanProfile();
						try
						{
							var ocrResult = await ocr.RecognizePageAsync(pageEntity, ocrProfile, SelectedProject.Code, docEntity.Code, token);
							AddToOcrCache(pageId, ocrResult);

							// UI properties are set on the dispatcher thread, and only if this
							// page is still the selected one, because the selection may have
							// changed while OCR ran.
							await dispatcher.InvokeAsync(() =>
							{
								if (SelectedPage?.Id == pageId)
								{
									SelectedPageOcrStatusText = LocalizationService.Instance["Scv.S010"];
									SelectedPageOcrConfidence = ocrResult.MeanConfidence;
									SelectedPageOcrDuration = $"{ocrResult.Duration.TotalSeconds:F2}s";
									ApplyOcrResultForDisplay(ocrResult);
								}
							});

							if (IsAutoMetadataEnabled)
							{
								token.ThrowIfCancellationRequested();
								// An empty barcode list is passed, so metadata comes only from the
								// OCR text and the original file name.
								var barcodes = new List<RenreLin.Barcode.BarcodeResult>();
								await metadataService.AutoExtractMetadataAsync(docEntity, barcodes, ocrResult.FullText, originalFileName, token);
							}

							token.ThrowIfCancellationRequested();
							var suggestedName = await SuggestAutoNameAsync(pageEntity, docEntity, ocrResult.FullText);
							// A null suggestion leaves CustomName unchanged, and nothing is saved.
							if (suggestedName != null)
							{
								pageEntity.CustomName = suggestedName;
								await pageRepo.UpdateAsync(pageEntity, token);
							}
						}
						catch (OperationCanceledException)
						{
						}
						catch (Exception exOcr)
						{
							// Cancellation is ignored. Any other OCR error is logged, shown as
							// Failed if the page is selected, and sets the view model's status to
							// Failed only if it is still Pending. For example, a status of
							// Completed stays Completed.
							await dispatcher.InvokeAsync(() =>
							{
								System.Diagnostics.Debug.WriteLine($"[Import OCR Error] {exOcr.Message}");
								if (SelectedPage?.Id == pageId)
								{
									SelectedPageOcrStatusText = "Failed";
								}

								if (FindPageViewModel(pageId) is { } page)
									page.OcrStatus = page.OcrStatus == OcrStatus.Pending ? OcrStatus.Failed : page.OcrStatus;
							});
						}
					}
					else
					{
						// Disabled is saved explicitly, so the page does not keep its earlier OCR
						// status.
						pageEntity.OcrStatus = RenreLin.Domain.Enums.OcrStatus.Disabled;
						await pageRepo.UpdateAsync(pageEntity, token);

						// Nếu có metadata nhưng không có OCR, vẫn chạy tự động điền metadata
						if (IsAutoMetadataEnabled)
						{
							token.ThrowIfCancellationRequested();
							var barcodes = new List<RenreLin.Barcode.BarcodeResult>();
							// With no OCR, extraction receives empty text along with the original
							// file name.
							await metadataService.AutoExtractMetadataAsync(docEntity, barcodes, string.Empty, originalFileName, token);
						}

						await dispatcher.InvokeAsync(() =>
						{
							if (SelectedPage?.Id == pageId)
							{
								ClearOcrResultDisplay();
								SelectedPageOcrStatusText = LocalizationService.Instance["Scv.S014"];
								SelectedPageOcrConfidence = 0;
								SelectedPageOcrDuration = "—";
							}
						});
					}
				}
			}

			// The refresh runs after the scope is disposed, even when the entities were not found.
			await RefreshSinglePageInUIAsync(pageId);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception exPageProc)
		{
			// Failures are recorded under the page id with a localized message and are not passed
			// on to the caller.
			RegisterBackgroundFailure(pageId, LocalizationService.Instance["Scv.S140"], exPageProc);
		}
		finally
		{
			if (semaphoreAcquired)
			{
				// SemaphoreFullException is caught, so releasing the slot in finally never throws.
				try { _processingSemaphore.Release(); } catch (SemaphoreFullException) { }
			}
		}
	}

	/// <summary>
	/// Adds the view model to Pages and to the document's tree node, creating an expanded node if
	/// none exists. The ref flag is only ever set to true, so a caller can gather it across several
	/// pages.
	/// </summary>
	private void BackfillImportedPageUi(PageViewModel pageVm, Document doc, bool selectPage, bool preserveOriginal, ref bool batchActualPagesChanged)
	{
		Pages.Add(pageVm);
		// The total counts non-deleted pages across all documents in Pages.
		TotalPagesCount = Pages.Count(p => !p.IsDeleted);

		var node = Documents.FirstOrDefault(d => d.Document.Id == doc.Id);
		if (node != null)
		{
			node.Pages.Add(pageVm);
			// The map links a page id to its node; a repeated id overwrites the earlier entry.
			_pageToDocNodeMap[pageVm.Id] = node;
			node.IsExpanded = true; // Tự động mở rộng để hiển thị thumbnail
		}
		else
		{
			var newNode = new DocumentNode(doc, [])
			{
				IsExpanded = true
			};
			newNode.Pages.Add(pageVm);
			Documents.Add(newNode);
			_pageToDocNodeMap[pageVm.Id] = newNode;
			node = newNode;
		}

		// PageCount counts only the node's pages that belong to this document. For example, 3
		// pages of this document plus 1 page of another gives 3.
		doc.PageCount = node.Pages.Count(p => p.DocumentId == doc.Id);
		if (SelectedBatch != null)
		{
			// ActualPages takes the total over all non-deleted pages, not this document's count.
			SelectedBatch.ActualPages = TotalPagesCount;
			batchActualPagesChanged = true;
		}

		// Chỉ thay SelectedDocument / SelectedDocumentNode và tab khi đúng là ảnh mới — tránh nhồi nhiều load khi OCR/pipeline tiếp theo Refresh.
		if (SelectedDocument == null || SelectedDocumentNode == null || SelectedDocumentNode != node)
		{
			SelectedDocument = doc;
			SelectedDocumentNode = node;
		}

		if (selectPage)
		{
			// When selectPage is false, the current page selection is kept.
			SelectedPage = pageVm;
		}

		NotifySelectedDocumentPagesChanged();
		RequestEnsureThumbnailStripVisible?.Invoke();
		// Không gọi CanvasPropertiesPanel_DataRefreshRequested / ForceRenderAll ở giai đoạn import:
		// nặng, giàu lần bubble Canvas.EffectiveViewportChanged; trang nền vẫn nhận PropertyChanged từ PageViewModel.
	}
}
