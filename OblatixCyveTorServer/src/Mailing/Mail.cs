using System.Net.Mail;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// One HTML mail to all its recipients at once.
/// </summary>
public class Mail
{
    public MailAddress From { get; set; } = null!;

    public List<MailAddress> To { get; } = [];

    public string Subject { get; set; } = "";

    public string HtmlContent { get; set; } = "";

    public List<Attachment> Attachments { get; } = [];
}

/// <summary>
/// A file sent with a mail under <see cref="Name" />.
/// </summary>
public class Attachment
{
    public string FileName { get; set; } = "";

    public string ContentType { get; set; } = "application/octet-stream";

    public string Name { get; set; } = "";
}
