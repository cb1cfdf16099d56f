namespace Oblatix.CyveTor.Server.Mailing;

public interface IMailSender
{
    /// <summary>
    /// Throws <see cref="MailSendException" /> when the mail did not reach every recipient.
    /// </summary>
    Task SendAsync(Mail mail, bool logAllToInfo, CancellationToken cancellationToken);
}

/// <summary>
/// A mail that failed for some or all recipients; <see cref="SuccessfullySentTo" /> lists those
/// it reached.
/// </summary>
public class MailSendException(string message, string[] successfullySentTo, Exception? innerException = null)
    : Exception(message, innerException)
{
    public string[] SuccessfullySentTo { get; } = successfullySentTo;
}
