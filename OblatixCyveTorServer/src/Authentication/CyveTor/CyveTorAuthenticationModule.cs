namespace Oblatix.CyveTor.Server.Authentication.CyveTor;

/// <summary>
/// The sign-in of CyveTor users; its name is the log category of the key ring's store.
/// </summary>
public sealed class CyveTorAuthenticationModule;
