namespace RenreLin.ViewModels
{
    public enum ExportPackagingMode
    {
        /// <summary>
        /// MergedSingleFile is 0, the default of an unassigned field.
        /// </summary>
        MergedSingleFile,
        PerDocument,   // one file per document
        PerPage,       // one file per page in each document
    }
}
