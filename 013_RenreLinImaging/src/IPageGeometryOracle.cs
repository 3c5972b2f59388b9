/*
 * Declares an axis hint and an interface that derives an optional page geometry hint from a
 * PNG-supplying callback.
 */
using System;

namespace RenreLin.Imaging;

public enum PageAxisHint
{
    Unknown    = 0,
    Horizontal = 1,
    Vertical   = 2,
}

public interface IPageGeometryOracle
{
    bool IsAvailable { get; }
    PageGeometryHint? Analyze(Func<int, byte[]?> rotationPng, PageAxisHint axis = PageAxisHint.Unknown);
}
