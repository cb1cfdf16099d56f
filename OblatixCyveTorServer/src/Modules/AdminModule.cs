using System.Security.Cryptography;
using Autofac;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Options;
using Oblatix.CyveTor.Server.Authentication.DataProtection;
using Oblatix.CyveTor.Server.ChatMessage;
using Oblatix.CyveTor.Server.Controllers;
using Oblatix.CyveTor.Server.ErrorReports;
using Oblatix.CyveTor.Server.Events.Base;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Modules;

/// <summary>
/// The settings snapshot of the caller, JSON results written with Newtonsoft settings, error
/// reports, events with their handlers, the chat sender and the data-protection key ring.
/// </summary>
public class AdminModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterDecorator<NewtonsoftJsonResultExecutor, IActionResultExecutor<JsonResult>>();
        builder.RegisterType<ErrorReportService>().As<IErrorReportService>().SingleInstance();
        builder.RegisterType<EventDispatcher>().InstancePerLifetimeScope();
        builder.RegisterAssemblyTypes(ThisAssembly).AsClosedTypesOf(typeof(IEventHandler<>));
        builder.RegisterType<LoggingChatMessageSender>().As<IChatMessageSender>().SingleInstance();
        builder.RegisterType<Clock>().As<IClock>().SingleInstance();
        builder.Register(c => CreateKeyRingOptions(c.Resolve<SettingsFileUpdater>().GetSnapshot(), c.Resolve<ILoggerFactory>()))
            .As<IPostConfigureOptions<KeyManagementOptions>>()
            .SingleInstance();
    }

    /// <summary>
    /// The key ring's store; the key and IV that encrypt it are made once and kept in Auth.key in
    /// the data folder, so the keys stay readable after a restart.
    /// </summary>
    private static PostConfigureOptions<KeyManagementOptions> CreateKeyRingOptions(IGlobalAppSettingsSnapshot settings, ILoggerFactory loggerFactory)
    {
        var keyFile = Path.Combine(settings.DataDir(), "Auth.key");
        if (!File.Exists(keyFile))
        {
            File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(48));
        }

        var secret = File.ReadAllBytes(keyFile);
        XmlCryptography.Init(secret[..32]);
        XmlCryptography.InitIv(secret[32..]);
        var repository = new XmlRepository(settings, loggerFactory);
        return new PostConfigureOptions<KeyManagementOptions>(Options.DefaultName, o => o.XmlRepository = repository);
    }
}
