namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

public record ChangeLogSchemaType(string Name, Version Version);

/// <summary>
/// What a timeline holds; a schema made from another keeps that one as its base.
/// </summary>
public record ChangeLogSchema(ChangeLogSchemaType Type, ChangeLogSchemaType? BaseType = null)
{
    public ChangeLogSchema CreateInherited(string name, Version version) => new(new ChangeLogSchemaType(name, version), Type);
}

public static class ChangeLogSchemas
{
    private static readonly Version V1 = new(1, 0, 0, 0);

    public static readonly ChangeLogSchema Group = new(new ChangeLogSchemaType("CyveTor/Group", V1));

    public static readonly ChangeLogSchema Application = Group.CreateInherited("CyveTor/Applications", V1);

    public static readonly ChangeLogSchema Document = Group.CreateInherited("CyveTor/Documents", V1);

    public static readonly ChangeLogSchema ComputerUsage = Group.CreateInherited("CyveTor/ComputerUsage", V1);

    public static readonly ChangeLogSchema Tag = Group.CreateInherited("CyveTor/Tags", V1);

    public static readonly ChangeLogSchema AutoTag = Group.CreateInherited("CyveTor/AutoTags", V1);

    public static readonly ChangeLogSchema[] All = [Group, Application, Document, ComputerUsage, Tag, AutoTag];

    /// <summary>
    /// The known schema of that name, or a new one made from the group schema.
    /// </summary>
    public static ChangeLogSchema Get(string name) => All.FirstOrDefault(s => s.Type.Name == name) ?? Group.CreateInherited(name, V1);
}
