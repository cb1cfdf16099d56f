/*
 * Holds a display title and an optional X.509 certificate; both properties may be null.
 */
using System.Security.Cryptography.X509Certificates;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Https;

public class CertificateOption
{
    public string? Title { get; set; }

    public X509Certificate2? Certificate { get; set; }
}
