namespace Oblatix.CyveTor.Server.Links;

/// <summary>
/// The addresses of the API's resources, relative to the server.
/// </summary>
public interface IUris
{
    string TagCombinationList { get; }
}

public class Uris : IUris
{
    public string TagCombinationList => "api/tagCombinationList";
}
