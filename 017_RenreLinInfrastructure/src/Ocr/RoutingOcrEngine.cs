/*
 * Chooses between the Tesseract and PaddleOCR engines for each recognition call, based on license
 * feature flags and the "OcrEngineType" app setting. It reads both through a fresh service scope
 * on each call, so it can stay a long-lived object. When the chosen engine reports failure, it may
 * retry once with Tesseract if the license allows basic OCR, and it keeps the first result when
 * the retry also fails. Both wrapped engines must be initialized through InitializeAsync before
 * use, and they are disposed with this object.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Domain.Interfaces;
using RenreLin.Ocr.Abstractions;
using RenreLin.Ocr.Paddle;
using RenreLin.Ocr.Tesseract;
using RenreLin.License;

namespace RenreLin.Infrastructure.Ocr
{
    /// <summary>
    /// Routing OCR Engine wrapper to switch between PaddleOCR and Tesseract based on settings
    /// and fallback to Tesseract if PaddleOCR fails.
    /// </summary>
    public class RoutingOcrEngine : IOcrEngine, IDisposable
    {
        private readonly TesseractOcrEngine _tesseract;
        private readonly PaddleOcrEngine _paddle;
        /// <summary>
        /// Kept to open short-lived scopes, because the license and settings services may be scoped
        /// while this engine is long-lived.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        public RoutingOcrEngine(TesseractOcrEngine tesseract, PaddleOcrEngine paddle, IServiceProvider serviceProvider)
        {
            _tesseract = tesseract;
            _paddle = paddle;
            _serviceProvider = serviceProvider;
        }

        public string EngineName => "Routing OCR Engine";

        /// <summary>
        /// Reports ready only when both wrapped engines are initialized.
        /// </summary>
        public bool IsInitialized => _tesseract.IsInitialized && _paddle.IsInitialized;

        /// <summary>
        /// Languages are reported from Tesseract alone.
        /// </summary>
        public IReadOnlyList<string> SupportedLanguages => _tesseract.SupportedLanguages;

        /// <summary>
        /// Initializes in sequence with the same data path; if Tesseract throws, PaddleOCR is never
        /// initialized.
        /// </summary>
        public async Task InitializeAsync(string dataPath, System.Threading.CancellationToken ct = default)
        {
            await _tesseract.InitializeAsync(dataPath, ct);
            await _paddle.InitializeAsync(dataPath, ct);
        }

        public async Task<OcrResult> RecognizeAsync(string imagePath, OcrProfile profile, System.Threading.CancellationToken ct = default)
        {
            // A null engine means both OCR features are locked; the license's reason is used, or a
            // fixed message when it is null.
            var (activeEngine, lockReason) = await ResolveActiveEngineAsync(ct);
            if (activeEngine == null)
            {
                return new OcrResult { Success = false, ErrorMessage = lockReason ?? "Tính năng OCR bị khóa trên giấy phép hiện tại." };
            }

            var result = await activeEngine.RecognizeAsync(imagePath, profile, ct);
            // The fallback lambda repeats the same input on Tesseract and is only invoked under
            // the conditions in FallbackIfFailedAsync.
            return await FallbackIfFailedAsync(activeEngine, result, ct,
                () => _tesseract.RecognizeAsync(imagePath, profile, ct));
        }

        public async Task<OcrResult> RecognizeAsync(byte[] imageData, OcrProfile profile, System.Threading.CancellationToken ct = default)
        {
            var (activeEngine, lockReason) = await ResolveActiveEngineAsync(ct);
            if (activeEngine == null)
            {
                return new OcrResult { Success = false, ErrorMessage = lockReason ?? "Tính năng OCR bị khóa trên giấy phép hiện tại." };
            }

            var result = await activeEngine.RecognizeAsync(imageData, profile, ct);
            return await FallbackIfFailedAsync(activeEngine, result, ct,
                () => _tesseract.RecognizeAsync(imageData, profile, ct));
        }

        /// <summary>
        /// When the preferred engine fails and Tesseract exists, attempt a local
        /// Tesseract OCR pass when license allows OcrBasic.
        /// </summary>
        private async Task<OcrResult> FallbackIfFailedAsync(
            IOcrEngine activeEngine, OcrResult result,
            System.Threading.CancellationToken ct,
            Func<Task<OcrResult>> fallback)
        {
            // A successful result, or a failure that already came from Tesseract, is returned as
            // is, so Tesseract is never run twice.
            if (result.Success || activeEngine == _tesseract)
            {
                return result;
            }

            if (!IsOcrBasicAllowed())
            {
                return result;
            }

            try
            {
                var fallbackResult = await fallback();
                if (fallbackResult.Success)
                {
                    return fallbackResult;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // Preserve the original engine result if the local fallback also fails.
            }

            // Reached when the fallback failed or threw, so the caller sees the preferred engine's
            // own error.
            return result;
        }

        /// <summary>
        /// Returns true when no LicenseManager is registered, but false when resolving or checking
        /// it throws.
        /// </summary>
        private bool IsOcrBasicAllowed()
        {
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var licenseManager = scope.ServiceProvider.GetService<LicenseManager>();
                return licenseManager?.IsFeatureAllowed("OcrBasic") ?? true;
            }
            catch
            {
                return false;
            }
        }

        private async Task<(IOcrEngine? engine, string? lockReason)> ResolveActiveEngineAsync(System.Threading.CancellationToken ct)
        {
            // Both flags start permissive, so without a LicenseManager every engine is allowed.
            bool allowBasic = true;
            bool allowPaddle = true;
            string? lockReason = null;

            try
            {
                using var scope = _serviceProvider.CreateScope();
                
                // 1. Check Licensing
                var licenseManager = scope.ServiceProvider.GetService<LicenseManager>();
                if (licenseManager != null)
                {
                    allowBasic = licenseManager.IsFeatureAllowed("OcrBasic");
                    allowPaddle = licenseManager.IsFeatureAllowed("OcrPaddle");

                    if (!allowBasic && !allowPaddle)
                    {
                        lockReason = licenseManager.GetFeatureLockReason("OcrBasic");
                        return (null, lockReason);
                    }
                }

                // 2. Resolve settings
                var appSettings = scope.ServiceProvider.GetService<IAppSettingsService>();
                // A missing settings service gives a null type, which falls through to the
                // license-based choice below.
                var type = appSettings != null ? await appSettings.GetValueAsync("OcrEngineType", ct) : null;

                // Case-insensitive match. If PaddleOCR is requested but not licensed, basic OCR
                // must be licensed, because both being locked already returned above.
                if (string.Equals(type, "PaddleOCR", StringComparison.OrdinalIgnoreCase))
                {
                    if (allowPaddle)
                    {
                        return (_paddle, null);
                    }
                    else
                    {
                        return (_tesseract, null);
                    }
                }

                // Any other setting, or none, means Tesseract, unless only PaddleOCR is licensed;
                // for example, flags (basic false, paddle true) with setting "Tesseract" give
                // PaddleOCR.
                if (!allowBasic && allowPaddle)
                {
                    return (_paddle, null);
                }

                return (_tesseract, null);
            }
            catch (Exception)
            {
                // Fall back to the license-based choice if services cannot be resolved
                if (!allowBasic && !allowPaddle)
                {
                    return (null, lockReason);
                }
                if (!allowBasic && allowPaddle)
                {
                    return (_paddle, null);
                }
                return (_tesseract, null);
            }
        }

        /// <summary>
        /// Disposes both wrapped engines along with the router.
        /// </summary>
        public void Dispose()
        {
            _tesseract.Dispose();
            _paddle.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
