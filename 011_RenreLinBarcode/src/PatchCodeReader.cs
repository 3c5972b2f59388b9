using System.Text.RegularExpressions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using ZXing;

namespace RenreLin.Barcode;

/// <summary>A Kodak patch code found on a page.</summary>
public sealed class PatchCodeResult
{
    public PatchCodeType Type { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Reads Kodak patch codes: four parallel bars, wide (W) or narrow (N), read in paper-travel order
/// (left to right for vertical bars, top to bottom for horizontal bars). A code counts when the same
/// pattern holds over at least a twentieth of the page. Sheets that print the patch as a barcode
/// label ("PATCH 2", "PATCH T") are read through the barcode reader.
/// </summary>
public sealed class PatchCodeReader
{
    /// <summary>
    /// Keys are four W/N letters in paper-travel order; any other combination classifies as
    /// Unknown.
    /// </summary>
    private static readonly Dictionary<string, PatchCodeType> Patterns = new()
    {
        ["WNNW"] = PatchCodeType.Patch1,
        ["WNWN"] = PatchCodeType.Patch2,
        ["WWNN"] = PatchCodeType.Patch3,
        ["NWNW"] = PatchCodeType.Patch4,
        ["NNWW"] = PatchCodeType.Patch6,
        ["WNWW"] = PatchCodeType.PatchT,
    };

    /// <summary>
    /// Accepts forms such as "PATCH 2", "patch_t" or "PATCH-3". The captured digit or T is
    /// upper-cased and appended to "Patch", so every accepted character must name an existing
    /// PatchCodeType member or Enum.Parse throws.
    /// </summary>
    private static readonly Regex PatchLabel = new(@"^PATCH[\s_-]*([12346T])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly BarcodeReader _barcodeReader;

    public PatchCodeReader(BarcodeReader barcodeReader)
    {
        _barcodeReader = barcodeReader;
    }

    public IReadOnlyList<PatchCodeResult> ReadFromFile(string path)
    {
        var found = new List<PatchCodeType>();
        using (var image = Image.Load<L8>(path))
        {
            found.AddRange(FindBarPatterns(image));
            // Rotate270 turns the image 270° clockwise, moving the top edge to the left, so
            // horizontal bars read top to bottom become vertical bars read left to right by the
            // same row scan.
            image.Mutate(ctx => ctx.Rotate(RotateMode.Rotate270));
            found.AddRange(FindBarPatterns(image));
        }

        // Printed labels are only consulted when no bar pattern was found.
        if (found.Count == 0)
        {
            foreach (var barcode in _barcodeReader.ReadFromFile(path, new[] { BarcodeFormat.CODE_39, BarcodeFormat.CODE_128 }))
            {
                var match = PatchLabel.Match(barcode.Value.Trim());
                if (match.Success)
                {
                    found.Add(Enum.Parse<PatchCodeType>("Patch" + match.Groups[1].Value.ToUpperInvariant()));
                }
            }
        }

        return found.Distinct().Select(t => new PatchCodeResult { Type = t, Name = t.ToString() }).ToList();
    }

    // Scans each row for an isolated group of exactly four dark runs and tallies the patterns.
    private static IEnumerable<PatchCodeType> FindBarPatterns(Image<L8> image)
    {
        // The narrowest acceptable bar scales with page width: a 2500 px page needs 10 px bars;
        // narrow pages never go below 2 px.
        var minBar = Math.Max(2, image.Width / 250);
        var counts = new Dictionary<PatchCodeType, int>();

        image.ProcessPixelRows(accessor =>
        {
            var runs = new List<(int Start, int Length)>();
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                runs.Clear();
                var start = -1;
                // x runs one past the row so a dark run touching the right edge is closed by an
                // imaginary light pixel.
                for (var x = 0; x <= row.Length; x++)
                {
                    var dark = x < row.Length && row[x].PackedValue < 128;
                    if (dark && start < 0)
                    {
                        start = x;
                    }
                    else if (!dark && start >= 0)
                    {
                        runs.Add((start, x - start));
                        start = -1;
                    }
                }

                // Every window of four consecutive runs is tried; Classify rejects windows with a
                // neighbour inside the quiet zone.
                for (var i = 0; i + 4 <= runs.Count; i++)
                {
                    var type = Classify(runs, i, minBar);
                    if (type != PatchCodeType.Unknown)
                    {
                        counts[type] = counts.GetValueOrDefault(type) + 1;
                    }
                }
            }
        });

        // A pattern must be seen in at least Height/20 rows: a 3300-row scan needs 165 rows. Below
        // 20 rows the threshold is 0, so any single hit counts.
        return counts.Where(c => c.Value >= image.Height / 20).Select(c => c.Key);
    }

    private static PatchCodeType Classify(List<(int Start, int Length)> runs, int first, int minBar)
    {
        var group = runs.GetRange(first, 4);
        var narrow = group.Min(r => r.Length);
        var wide = group.Max(r => r.Length);
        // Wide must be at least 1.8× narrow (narrow 10 px needs wide ≥ 18 px); equal-width bars
        // never yield a pattern.
        if (narrow < minBar || wide < narrow * 1.8)
        {
            return PatchCodeType.Unknown;
        }

        // Bars sit close together; the group needs a quiet zone on both sides.
        var maxGap = wide * 2;
        // maxGap is twice the widest bar: with wide 20 px, gaps inside the group may be at most 40
        // px and neighbours must sit more than 40 px away.
        for (var i = 0; i < 3; i++)
        {
            if (group[i + 1].Start - (group[i].Start + group[i].Length) > maxGap)
            {
                return PatchCodeType.Unknown;
            }
        }

        // With no run on that side, the quiet zone counts as unlimited.
        var before = first == 0 ? int.MaxValue : group[0].Start - (runs[first - 1].Start + runs[first - 1].Length);
        var after = first + 4 == runs.Count ? int.MaxValue : runs[first + 4].Start - (group[3].Start + group[3].Length);
        if (before <= maxGap || after <= maxGap)
        {
            return PatchCodeType.Unknown;
        }

        // The threshold lies midway between extremes: narrow 10 and wide 20 give 15, so only runs
        // longer than 15 px read as W.
        var split = (narrow + wide) / 2.0;
        var pattern = string.Concat(group.Select(r => r.Length > split ? 'W' : 'N'));
        return Patterns.GetValueOrDefault(pattern, PatchCodeType.Unknown);
    }
}
