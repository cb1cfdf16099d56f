using Autofac;
using Oblatix.CyveTor.Server.Settings;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// Mail sending, the mail views and the report mails.
/// </summary>
public class MailingModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<SmtpMailSender>().As<IMailSender>().SingleInstance();
        builder.RegisterType<RazorViewToStringRenderer>().SingleInstance();
        builder.RegisterType<MailUrlBuilder>().SingleInstance();
        builder.RegisterType<PredefinedSmtpProviderDic>().SingleInstance();
    }
}
