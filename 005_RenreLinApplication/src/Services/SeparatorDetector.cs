/*
 * Checks one scanned page image for a document-break signal and reports what it found in a
 * SeparatorDetectionResult. Detect first decides whether to scan at all and which barcode formats
 * to read. It then tries signed separator QR payloads, checked against the project code and HMAC
 * key, then patch codes, then the profile's barcode break rules, all using the same barcode list.
 * The QR and patch stages return as soon as they mark the page a separator. Problems are recorded
 * as Error, ErrorCode and Warnings instead of being thrown. DetectDuplex runs Detect on each side
 * of a sheet and adds warnings when the two sides disagree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZXing;
using RenreLin.Barcode;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.ValueObjects;

namespace RenreLin.Application.Services;

/// <summary>
/// Error and ErrorCode hold the last failure recorded by the QR or break-rule stage. Warnings
/// collects notes from every stage.
/// </summary>
public class SeparatorDetectionResult
{
    public bool IsSeparator { get; set; }
    public SeparatorPayload? Payload { get; set; }
    public SeparatorValidationResult? Validation { get; set; }
    public bool ScanPerformed { get; set; }
    public BarcodeResult? SeparatorBarcode { get; set; }
    public IReadOnlyList<BarcodeResult> AllBarcodes { get; set; } = Array.Empty<BarcodeResult>();
    public bool HasPatchCode { get; set; }
    public PatchCodeType? PatchCodeType { get; set; }
    public bool HasNonSeparatorBarcodes { get; set; }
    public List<string> Warnings { get; set; } = new();
    /// <summary>
    /// BarcodeBreakDecision and BarcodeBreakKeepPage are set only when the break rules that matched
    /// all agree on one decision.
    /// </summary>
    public SignalDecision? BarcodeBreakDecision { get; set; }
    public bool? BarcodeBreakKeepPage { get; set; }
    public List<BarcodeBreakMatch> BarcodeBreakMatches { get; set; } = new();
    public string? Error { get; set; }
    public SeparatorErrorCode ErrorCode { get; set; }
}

public class SeparatorDetector
{
    private readonly BarcodeReader _barcodeReader;
    private readonly PatchCodeReader _patchCodeReader;

    /// <summary>
    /// When no patch reader is given, one is built over the same barcode reader.
    /// </summary>
    public SeparatorDetector(BarcodeReader barcodeReader, PatchCodeReader? patchCodeReader = null)
    {
        _barcodeReader = barcodeReader;
        _patchCodeReader = patchCodeReader ?? new PatchCodeReader(barcodeReader);
    }

    /// <summary>
    /// Returns null, meaning no format filter, whenever any barcode feature is on, including rule
    /// JSON that mentions barcode_present. Otherwise it returns only QR_CODE when the QR separator
    /// is enabled, or an empty set. For example, a profile with only EnableQrSeparator set yields
    /// {QR_CODE}.
    /// </summary>
    private static IReadOnlyCollection<BarcodeFormat>? ResolveNeededFormats(SeparationProfile profile)
    {
        var anyBarcodeFeature = profile.EnableBarcodeSeparator
            || profile.EnablePatchCodeSeparator
            || profile.EnableStructuredBarcodeSeparator
            || !string.IsNullOrWhiteSpace(profile.BarcodeSeparatorPattern)
            || ContainsBarcodeSignal(profile.HardSplitRulesJson)
            || ContainsBarcodeSignal(profile.HardKeepRulesJson)
            || ContainsBarcodeSignal(profile.SoftSignalWeightsJson);

        if (anyBarcodeFeature)
        {
            return null;
        }

        return profile.EnableQrSeparator
            ? new HashSet<BarcodeFormat> { BarcodeFormat.QR_CODE }
            : Array.Empty<BarcodeFormat>();
    }

    /// <summary>
    /// This is a case-insensitive substring test, not a JSON parse, so the term anywhere in the
    /// text counts.
    /// </summary>
    private static bool ContainsBarcodeSignal(string? rulesJson) =>
        !string.IsNullOrEmpty(rulesJson)
        && rulesJson.Contains("barcode_present", StringComparison.OrdinalIgnoreCase);

    public SeparatorDetectionResult Detect(string imagePath, SeparationProfile profile, string? projectCode = null)
    {
        var result = new SeparatorDetectionResult();
        var neededFormats = ResolveNeededFormats(profile);

        // An empty set means no enabled feature needs barcodes, so the method returns with
        // ScanPerformed still false.
        if (neededFormats != null && neededFormats.Count == 0)
        {
            result.Warnings.Add("Bỏ qua quét mã vạch: hồ sơ điểm ngắt không dùng QR/patch code/barcode.");
            return result;
        }

        // The gate is optional. When it is set and rejects "Barcode", scanning is skipped just as
        // in the empty-format case.
        if (BarcodeBreakRules.FeatureGate != null && !BarcodeBreakRules.FeatureGate("Barcode"))
        {
            result.Warnings.Add("Bỏ qua quét mã vạch: gói bản quyền hiện tại không bao gồm tính năng phân tách Barcode/QR.");
            return result;
        }

        result.ScanPerformed = true;

        // Every later stage reuses this one list, so the image is read for barcodes only once. The
        // patch reader does its own read.
        var allBarcodes = _barcodeReader.ReadFromFile(imagePath, neededFormats);
        result.AllBarcodes = allBarcodes;

        if (profile.EnableQrSeparator)
        {
            var qrBarcodes = new List<(BarcodeResult barcode, SeparatorPayload payload, SeparatorValidationResult validation)>();
            var nonSeparatorBarcodes = new List<BarcodeResult>();
            // Splits the barcodes into those that decode as separator payloads, each validated
            // right away, and all others.
            foreach (var barcode in allBarcodes)
            {
                var payload = SeparatorCodec.Decode(barcode.Value);
                if (payload != null)
                {
                    var validation = SeparatorCodec.Validate(
                        payload,
                        projectCode,
                        profile.SeparatorHmacKey);
                    qrBarcodes.Add((barcode, payload, validation));
                    continue;
                }

                nonSeparatorBarcodes.Add(barcode);
            }

            result.HasNonSeparatorBarcodes = nonSeparatorBarcodes.Count > 0;

            // With exactly one separator code, a valid one ends detection here. An invalid one
            // records its error and lets the patch and rule stages still try.
            if (qrBarcodes.Count == 1)
            {
                var qr = qrBarcodes[0];
                if (qr.validation.IsValid)
                {
                    result.IsSeparator = true;
                    result.Payload = qr.payload;
                    result.Validation = qr.validation;
                    result.SeparatorBarcode = qr.barcode;
                    return result;
                }
                else
                {
                    result.Error = qr.validation.Error;
                    result.ErrorCode = qr.validation.ErrorCode;
                    result.Warnings.Add($"Separator QR found but invalid: {qr.validation.Error}");
                }
            }
            else if (qrBarcodes.Count > 1)
            {
                // With several separator codes, exactly one valid one is accepted with a warning.
                // Two or more valid ones are a conflict, and none valid is an error. In both error
                // cases the later stages still run.
                var validQrCandidates = qrBarcodes.Where(qr => qr.validation.IsValid).ToList();
                if (validQrCandidates.Count == 1)
                {
                    var valid = validQrCandidates[0];
                    result.IsSeparator = true;
                    result.Payload = valid.payload;
                    result.Validation = valid.validation;
                    result.SeparatorBarcode = valid.barcode;
                    result.Warnings.Add($"Multiple separator codes found ({qrBarcodes.Count}), only 1 valid.");
                    return result;
                }
                else if (validQrCandidates.Count > 1)
                {
                    result.Error = $"Multiple conflicting valid separator codes found ({validQrCandidates.Count}).";
                    result.ErrorCode = SeparatorErrorCode.MultipleConflictingSeparators;
                    result.Warnings.Add(result.Error);
                }
                else
                {
                    result.Error = "Multiple separator codes found but none valid.";
                    result.ErrorCode = SeparatorErrorCode.MultipleValidSeparatorsButNoneValid;
                    result.Warnings.Add(result.Error);
                }
            }
        }

        // Runs only when the QR stage found no separator. The first patch code whose type is not
        // None yields a NewDocument payload named after that type, marked valid without any codec
        // check.
        if (profile.EnablePatchCodeSeparator && !result.IsSeparator)
        {
            var patchCodes = _patchCodeReader.ReadFromFile(imagePath);
            var signal = patchCodes.FirstOrDefault(p => p.Type != PatchCodeType.None);
            if (signal != null)
            {
                result.IsSeparator = true;
                result.HasPatchCode = true;
                result.PatchCodeType = signal.Type;
                result.Payload = new SeparatorPayload
                {
                    Namespace = "RENRELIN",
                    Version = 1,
                    Action = SeparatorAction.NewDocument,
                    DocumentType = signal.Type.ToString()
                };
                result.Validation = new SeparatorValidationResult
                {
                    IsValid = true,
                    Payload = result.Payload
                };
                return result;
            }
        }

        // Break rules run against the barcodes read earlier. When the matched rules disagree, only
        // the conflict error is recorded and no decision or payload is set.
        if (!result.IsSeparator)
        {
            var breakRules = BarcodeBreakRules.Parse(profile);
            if (breakRules.Count > 0)
            {
                var breakMatches = BarcodeBreakRules.Match(breakRules, allBarcodes);
                if (breakMatches.Count > 0)
                {
                    result.BarcodeBreakMatches = breakMatches;

                    var distinctDecisions = breakMatches
                        .Select(m => m.Decision)
                        .Distinct()
                        .ToList();
                    if (distinctDecisions.Count > 1)
                    {
                        result.Error = "Conflicting barcode break rules matched (split vs keep).";
                        result.ErrorCode = SeparatorErrorCode.MultipleConflictingSeparators;
                        result.Warnings.Add(result.Error);
                    }
                    else
                    {
                        // The highest Priority wins. OrderByDescending is stable, so on a tie the
                        // earliest match in the list wins.
                        var preferred = breakMatches.OrderByDescending(m => m.Rule.Priority).First();
                        result.BarcodeBreakDecision = preferred.Decision;
                        result.BarcodeBreakKeepPage = preferred.KeepPageInDocument;
                        if (preferred.Decision == SignalDecision.Break)
                        {
                            // A break that keeps its page still gets a payload carrying the
                            // document type, but IsSeparator stays false so the page remains in
                            // the document. A Keep decision produces no payload.
                            if (!preferred.KeepPageInDocument)
                            {
                                result.IsSeparator = true;
                            }

                            result.Payload = new SeparatorPayload
                            {
                                Namespace = "RENRELIN",
                                Version = 1,
                                Action = SeparatorAction.NewDocument,
                                DocumentType = preferred.DocumentType,
                                Metadata = preferred.Rule.Metadata
                            };
                            result.Validation = new SeparatorValidationResult
                            {
                                IsValid = true,
                                Payload = result.Payload
                            };
                        }

                        if (breakMatches.Count > 1)
                        {
                            result.Warnings.Add(
                                $"Multiple barcode break codes matched ({breakMatches.Count}); used highest priority rule '{preferred.Rule.Name}'.");
                        }
                    }
                }
            }
            else if (BarcodeBreakRules.IsEnabledButUnconfigured(profile))
            {
                result.Warnings.Add(
                    "Chế độ barcode separator đang bật nhưng chưa cấu hình mẫu nhận dạng — sẽ không có điểm ngắt nào từ barcode.");
            }
        }

        // When no break rule matched, the barcodes are decoded again and the flag is set if any
        // one is not a separator payload. This also covers profiles whose QR stage is off. When a
        // rule did match, the flag keeps whatever the QR stage set.
        if (result.BarcodeBreakMatches.Count == 0)
        {
            foreach (var barcode in allBarcodes)
            {
                var payload = SeparatorCodec.Decode(barcode.Value);

                if (payload == null)
                {
                    result.HasNonSeparatorBarcodes = true;
                    break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns a null back result when there is no back image path. Otherwise each side is detected
    /// on its own, and only the back result gets extra warnings.
    /// </summary>
    public (SeparatorDetectionResult front, SeparatorDetectionResult? back) DetectDuplex(
        string frontImagePath,
        string? backImagePath,
        SeparationProfile profile,
        string? projectCode = null)
    {
        var front = Detect(frontImagePath, profile, projectCode);

        if (string.IsNullOrEmpty(backImagePath))
        {
            return (front, null);
        }

        var back = Detect(backImagePath, profile, projectCode);

        // A separator on the front only means the back is the blank side of the separator sheet. A
        // separator on the back only hints that the sheet was fed reversed.
        if (front.IsSeparator && !back.IsSeparator)
        {
            back.Warnings.Add("Back side of separator sheet — excluded from document.");
        }

        if (!front.IsSeparator && back.IsSeparator)
        {
            back.Warnings.Add("Separator detected on back side only — possible reversed scan.");
        }

        return (front, back);
    }
}
