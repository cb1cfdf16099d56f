using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// Sends over the SMTP account of the stored email settings; SSL means STARTTLS.
/// </summary>
public class SmtpMailSender(GlobalAppSettings globalAppSettings, ILogger<SmtpMailSender> logger) : IMailSender
{
    public async Task SendAsync(Mail mail, bool logAllToInfo, CancellationToken cancellationToken)
    {
        // The account always comes from the global scope, whatever scope the caller runs in. With
        // no account set, nothing is sent.
        var account = globalAppSettings.GetSnapshotForGlobalScope().GetEmail()
                      ?? throw new InvalidOperationException("No e-mail account is set.");
        // Built before connecting and outside the try, so an unreadable attachment throws its own
        // exception, not a MailSendException.
        var message = CreateMessage(mail);
        var recipients = mail.To.Select(a => a.Address).ToArray();
        using var client = new RecipientCheckingSmtpClient();
        try
        {
            // Port 25 is used when none is set. SslEnabled upgrades a plain connection with
            // STARTTLS; implicit TLS is never used.
            await client.ConnectAsync(account.HostName, account.Port ?? 25, account.SslEnabled ? SecureSocketOptions.StartTls : SecureSocketOptions.None, cancellationToken)
                .ConfigureAwait(false);
            if (account.AuthEnabled)
            {
                // A null stored password is sent as an empty string.
                await client.AuthenticateAsync(account.Username, account.Password == null ? "" : Obfuscator.Deobfuscate(account.Password), cancellationToken)
                    .ConfigureAwait(false);
            }

            await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
            await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation passes through unchanged. Any other failure becomes a MailSendException
            // that names no recipient as accepted.
            throw new MailSendException($"Sending '{mail.Subject}' failed: {exception.Message}", [], exception);
        }

        // Checked only after a completed send. Refused recipients do not stop it; the accepted
        // ones got the mail and are passed in the exception.
        if (client.Rejected.Count > 0)
        {
            throw new MailSendException(
                $"Sending '{mail.Subject}' failed for {string.Join(", ", client.Rejected)}.",
                recipients.Except(client.Rejected).ToArray());
        }

        logger.Log(logAllToInfo ? LogLevel.Information : LogLevel.Debug, "Mail '{Subject}' sent to {Recipients}.", mail.Subject, string.Join(", ", recipients));
    }

    private static MimeMessage CreateMessage(Mail mail)
    {
        var message = new MimeMessage { Subject = mail.Subject };
        message.From.Add(new MailboxAddress(mail.From.DisplayName, mail.From.Address));
        message.To.AddRange(mail.To.Select(a => new MailboxAddress(a.DisplayName, a.Address)));
        var body = new BodyBuilder { HtmlBody = mail.HtmlContent };
        foreach (var attachment in mail.Attachments)
        {
            // Each attachment file is read whole into memory.
            body.Attachments.Add(attachment.Name, File.ReadAllBytes(attachment.FileName), ContentType.Parse(attachment.ContentType));
        }

        message.Body = body.ToMessageBody();
        return message;
    }

    /// <summary>
    /// Goes on past a refused recipient and notes it, so the others still get the mail.
    /// </summary>
    private sealed class RecipientCheckingSmtpClient : SmtpClient
    {
        public List<string> Rejected { get; } = [];

        protected override void OnRecipientNotAccepted(MimeMessage message, MailboxAddress mailbox, SmtpResponse response) =>
            Rejected.Add(mailbox.Address);
    }
}
