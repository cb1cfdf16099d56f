using Autofac;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.TopGroups;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;
using Oblatix.CyveTor.Shared.StartupServices;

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
        // The report services get one instance per lifetime scope.
        builder.RegisterType<TopGroupsReportService>().InstancePerLifetimeScope();
        builder.RegisterType<TagReports>().InstancePerLifetimeScope();
        // One builder serves every mail, since it holds no per-mail state.
        builder.RegisterType<MailTemplateViewModelInstanceBuilder>().SingleInstance();
        builder.RegisterType<Mailer>().SingleInstance();
        builder.RegisterType<MailerStartupService>().As<IStartupService>().SingleInstance();
    }
}
