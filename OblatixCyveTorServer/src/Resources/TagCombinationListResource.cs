namespace Oblatix.CyveTor.Server.Resources;

/// <summary>
/// A user's tag combinations, each with its colour; those of the user's tag timeline also with the
/// ids (group list and single-tag groups) by which their colours are changed.
/// </summary>
public record TagCombinationListResource(TagCombinationResource[] TagCombinations);

public record TagCombinationResource(string Name, string? Color, int? Id = null, TagResource[]? Tags = null);

public record TagResource(int Id, string Name, string? Color);
