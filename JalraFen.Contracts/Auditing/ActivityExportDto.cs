namespace JalraFen.Contracts.Auditing;

/// <summary>A ready-to-download activity export.</summary>
/// <param name="FileName">A download-safe file name.</param>
/// <param name="Content">The document text.</param>
public sealed record ActivityExportDto(string FileName, string Content);
