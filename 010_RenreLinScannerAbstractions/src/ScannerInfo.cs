using System;

namespace RenreLin.Scanner.Abstractions
{
    /// <summary>
    /// Information about an available scanner device.
    /// Name comes from driver enumeration (may include driver prefixes like "TW-").
    /// Use FriendlyTitle/DisplayLabel for UI; SerialNumber/PnpDeviceId for identity matching across drivers.
    /// </summary>
    /// <param name="SerialNumber">
    /// Hardware serial as reported by the scanner itself. Many scanners do not expose this and
    /// leave it null; identity matching then falls back to PnpDeviceId.
    /// </param>
    /// <param name="PnpDeviceId">
    /// Windows Plug-and-Play instance id (e.g. "USB\VID_04F9&amp;PID_0349\B6XXXXXXX"), when the
    /// driver enumerator can resolve it.
    /// </param>
    /// <param name="WindowsDisplayName">
    /// Windows-friendly product name when available. Used as a fallback for FriendlyTitle when
    /// Name is a generic device label.
    /// </param>
    public record ScannerInfo(
        string Id,
        string Name,
        string Driver,
        string Interface,
        bool IsOnline,
        string? SerialNumber = null,
        string? PnpDeviceId = null,
        string? WindowsDisplayName = null)
    {
        /// <summary>
        /// Device name for display in the UI. Falls back to WindowsDisplayName when Name is a generic
        /// device label, repairs truncated transport suffixes and drops a trailing "(Interface)" so the
        /// protocol is not shown twice.
        /// </summary>
        public string FriendlyTitle
        {
            get
            {
                // WindowsDisplayName is used only when it is itself not generic. Otherwise the
                // generic Name is kept, so the title is never blank for a non-blank Name.
                var baseName = !ScannerDisplayName.IsGenericDeviceName(Name)
                    ? Name
                    : (!ScannerDisplayName.IsGenericDeviceName(WindowsDisplayName) ? WindowsDisplayName! : Name);
                var base_ = ScannerDisplayName.RepairTruncatedSourceName(baseName);

                if (!string.IsNullOrWhiteSpace(Interface))
                {
                    // Example: Name "Xerox Device (TWAIN)" with Interface "TWAIN" becomes "Xerox
                    // Device". DisplayLabel then appends "(TWAIN)" once.
                    var suffix = "(" + Interface + ")";
                    if (base_.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        base_ = base_[..^suffix.Length].TrimEnd();
                }

                return base_;
            }
        }

        /// <summary>
        /// Display label for ComboBox/status text: FriendlyTitle followed by the interface in
        /// parentheses, e.g. "Brother ADS-1xx (WIA)", so the operator can tell which driver each
        /// entry routes through.
        /// </summary>
        public string DisplayLabel
        {
            get
            {
                var t = FriendlyTitle;
                // A blank Interface or title returns the title unchanged, so no empty "()" or "
                // (WIA)" with nothing before it appears.
                if (string.IsNullOrWhiteSpace(Interface) || string.IsNullOrWhiteSpace(t))
                    return t;
                return t + " (" + Interface + ")";
            }
        }

        /// <summary>
        /// The coalesce keeps a null Interface from reaching the UI as null.
        /// </summary>
        public string ProtocolLabel => Interface ?? string.Empty;

        /// <summary>
        /// Stable cross-driver identity for matching the same physical scanner. Prefers
        /// SerialNumber, falls back to PnpDeviceId, and finally falls back to Id.
        /// </summary>
        public string StableKey
        {
            get
            {
                // The "sn:", "pnp:" and "id:" prefixes keep a serial from colliding with an Id of
                // the same text. Serial and PnP keys are upper-cased, while Id keys keep their
                // case.
                if (!string.IsNullOrWhiteSpace(SerialNumber))
                    return "sn:" + SerialNumber!.Trim().ToUpperInvariant();
                if (!string.IsNullOrWhiteSpace(PnpDeviceId))
                    return "pnp:" + PnpDeviceId!.Trim().ToUpperInvariant();
                return "id:" + Id;
            }
        }

        /// <summary>
        /// True when the two ScannerInfo entries refer to the same physical scanner. Compares serial
        /// numbers, then PnP ids, then Ids, and finally display labels.
        /// </summary>
        public bool IsSameDeviceAs(ScannerInfo? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;

            var sn1 = NormalizeSerial(SerialNumber);
            var sn2 = NormalizeSerial(other.SerialNumber);
            // This check runs before the serial comparison. On the same interface, two different
            // non-blank Ids with different labels mean different devices, even when the serials
            // match.
            if (string.Equals(Interface, other.Interface, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(Id) && !string.IsNullOrWhiteSpace(other.Id)
                && !string.Equals(Id.Trim(), other.Id.Trim(), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(DisplayLabel, other.DisplayLabel, StringComparison.OrdinalIgnoreCase))
                return false;

            // When both serials are present they decide the result outright. Differing serials
            // return false without consulting PnP ids.
            if (sn1 != null && sn2 != null)
                return string.Equals(sn1, sn2, StringComparison.OrdinalIgnoreCase);

            // PnP ids compare after dropping non-alphanumerics, so "USB\VID_04F9&PID_0349" equals
            // "usb#vid_04f9&pid_0349".
            if (!string.IsNullOrWhiteSpace(PnpDeviceId) && !string.IsNullOrWhiteSpace(other.PnpDeviceId)
                && string.Equals(NormalizePnp(PnpDeviceId), NormalizePnp(other.PnpDeviceId), StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrWhiteSpace(Id) && string.Equals(Id.Trim(), other.Id.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;

            // The last resort is label equality, which can join distinct scanners of the same
            // model.
            return string.Equals(DisplayLabel, other.DisplayLabel, StringComparison.OrdinalIgnoreCase);
        }

        private static string? NormalizeSerial(string? serial)
        {
            if (string.IsNullOrWhiteSpace(serial)) return null;
            var t = serial.Trim();
            return t.Length == 0 ? null : t;
        }

        private static string NormalizePnp(string? pnpId)
        {
            if (string.IsNullOrWhiteSpace(pnpId)) return string.Empty;
            // The buffer is sized to the input, which is enough because characters are only kept
            // or dropped.
            var buf = new char[pnpId.Length];
            var len = 0;
            foreach (var c in pnpId)
            {
                if (char.IsLetterOrDigit(c))
                    buf[len++] = char.ToUpperInvariant(c);
            }
            return new string(buf, 0, len);
        }
    }
}
