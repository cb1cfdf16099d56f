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

    public static AssignmentValue CreateManual(ProductivityType? productivityType, int? categoryId) => new(productivityType, categoryId, null, null);

    public static AssignmentValue CreateAutomatic(ProductivityType? productivityType, int categoryId) => new(null, null, productivityType, categoryId);

    /// <summary>
    /// This value with its manual part replaced; the automatic part stays.
    /// </summary>
    public AssignmentValue UpdateManual(ProductivityType? productivityType, int? categoryId) =>
        this with { ManualProductivityType = productivityType, ManualCategoryId = categoryId };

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
