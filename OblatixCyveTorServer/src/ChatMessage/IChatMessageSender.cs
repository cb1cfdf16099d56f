namespace Oblatix.CyveTor.Server.ChatMessage;

public interface IChatMessageSender
{
    /// <summary>
    /// Posts a message to the index channel.
    /// </summary>
    Task SendToIndex(string message);
}

/// <summary>
/// Stand-in: the chat service that messages go to is not known, so this only writes each message
/// to the log.
/// </summary>
public class LoggingChatMessageSender(ILogger<LoggingChatMessageSender> logger) : IChatMessageSender
{
    public Task SendToIndex(string message)
    {
        logger.LogInformation("Chat message to index: {Message}", message);
        return Task.CompletedTask;
    }
}
