using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;

public static class ErrorMessageHelper
{
    /// <summary>
    /// The translated text of a <see cref="UserDisplayException" />, else the exception's own message.
    /// </summary>
    public static string GetMessage(Exception exception, Translation? translation)
    {
        if (exception is UserDisplayException userDisplayException)
        {
            return translation?.Mapper.GetValueOrDefault(userDisplayException.TranslationKey) ?? userDisplayException.TranslationKey;
        }

        return exception.Message;
    }
}
