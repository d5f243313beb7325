namespace FenriVia.Mcp;

/// <summary>One tool as the model sees it.</summary>
public sealed record McpTool(
    string Name,
    string Description,
    object InputSchema);
