/*
 * Storage shape of one assignment set: owner, category, flat assignment documents, update time and
 * a string timestamp. CreateAssignments and Create convert to and from
 * DatabaseProductivityAssignments, passing the timestamp through RandomSequence Parse and Format.
 * FormatComputedId and ParseCategoryIdFromComputedId define the document id, which is
 * "owner/category" or just "category".
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings.Database;

public class ProductivityAssignmentsDocument
{
    public int? OwnerId { get; set; }
    public required int? CategoryId { get; set; }
    public required ProductivityAssignmentDocument[] Assignments { get; set; }
    public DateTime UpdatedUtcTime { get; set; }
    public string? Timestamp { get; set; }

    /// <summary>
    /// With this constructor, the required members must be set by an object initializer.
    /// </summary>
    public ProductivityAssignmentsDocument()
    {
    }

    [SetsRequiredMembers]
    public ProductivityAssignmentsDocument(
        int? ownerId,
        int? categoryId,
        ProductivityAssignmentDocument[] assignments,
        string? timestamp,
        DateTime updatedUtcTime)
    {
        OwnerId = ownerId;
        CategoryId = categoryId;
        Assignments = assignments;
        Timestamp = timestamp;
        UpdatedUtcTime = updatedUtcTime;
    }

    public DatabaseProductivityAssignments CreateAssignments()
    {
        return new DatabaseProductivityAssignments(
            OwnerId,
            CategoryId,
            Assignments.Select(ProductivityAssignmentsDatabaseFormatter.ParseAssignmentFromDocument).ToArray(),
            UpdatedUtcTime,
            RandomSequence.Parse(Timestamp));
    }

    /// <summary>
    /// Returns null only when the input is null, which the attribute tells nullable analysis.
    /// </summary>
    [return: NotNullIfNotNull(nameof(categoryAssignments))]
    public static ProductivityAssignmentsDocument? Create(DatabaseProductivityAssignments? categoryAssignments,
        int? ownerId)
    {
        if (categoryAssignments == null)
        {
            return null;
        }

        return new ProductivityAssignmentsDocument(
            ownerId,
            categoryAssignments.CategoryId,
            categoryAssignments.Assignments.Select(ProductivityAssignmentsDatabaseFormatter.ToDocument).ToArray(),
            categoryAssignments.Timestamp?.Format(),
            categoryAssignments.UpdatedUtcTime
        );
    }

    /// <summary>
    /// The text after the first slash is the category, so "5/12" gives 12, "5/" gives null and "12"
    /// gives 12. Non-numeric text makes Convert.ToInt32 throw.
    /// </summary>
    public static int? ParseCategoryIdFromComputedId(string computedId)
    {
        var value = computedId.Contains('/') ? computedId.Split('/')[1] : computedId;
        return value == "" ? null : Convert.ToInt32(value);
    }

    public static string FormatComputedId(int? tenant, int? categoryId) {
        // A null category yields "5/" with an owner, or an empty string without one.
        return tenant != null ? $"{tenant}/{categoryId}" : $"{categoryId}";
    }
}
