namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

/// <summary>
/// What an administrator set (manual) and what the categorisation service suggested (automatic);
/// the manual value wins.
/// </summary>
public record AssignmentValue(
    ProductivityType? ManualProductivityType,
    int? ManualCategoryId,
    ProductivityType? AutomaticProductivityType,
    int? AutomaticCategoryId)
{
    public static readonly AssignmentValue Empty = new(null, null, null, null);

    public ProductivityType? ProductivityType => ManualProductivityType ?? AutomaticProductivityType;

    public int? CategoryId => ManualCategoryId ?? AutomaticCategoryId;

    /// <summary>
    /// This value with each field that <paramref name="moreSpecific" /> sets taken from it.
    /// </summary>
    public AssignmentValue Merge(AssignmentValue moreSpecific) => new(
        moreSpecific.ManualProductivityType ?? ManualProductivityType,
        moreSpecific.ManualCategoryId ?? ManualCategoryId,
        moreSpecific.AutomaticProductivityType ?? AutomaticProductivityType,
        moreSpecific.AutomaticCategoryId ?? AutomaticCategoryId);
}
