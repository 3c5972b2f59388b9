namespace RenreLin.ViewModels
{
    /// <summary>
    /// Break rule presets for batch splitting.
    /// </summary>
    public enum BreakPreset
    {
        /// <summary>
        /// None is 0, so an unassigned BreakPreset field holds it.
        /// </summary>
        None,
        QrSeparator,
        TextCode,
        FixedPages,
        BlankPage,
        Custom
    }
}
