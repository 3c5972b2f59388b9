/*
 * Immutable records describing a local model listing, the progress of a model download, and an
 * entry in a recommended-model list.
 */
namespace RenreLin.Application.Extraction.Engines;

public record OllamaModelInfo(string Name, long Size, DateTime ModifiedAt);

public record OllamaPullProgress(string Status, long Completed, long Total, double Percent);

public record RecommendedModelInfo(string Name, string DisplayName, string Description);
