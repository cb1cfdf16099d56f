namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

/// <summary>
/// What the database pages of one browser session have chosen so far.
/// </summary>
public class DatabaseSetupState
{
    public string? DatabaseProvider { get; set; }

    public string? ServerName { get; set; }

    public string? AdminUsername { get; set; }

    public string? AdminPassword { get; set; }

    public void Clear()
    {
        DatabaseProvider = null;
        ServerName = null;
        AdminUsername = null;
        AdminPassword = null;
    }
}
