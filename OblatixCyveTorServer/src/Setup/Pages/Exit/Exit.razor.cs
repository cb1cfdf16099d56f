/*
 * Renders the page shown when setup ends, and shuts the setup host down once that page has been
 * rendered. Initialization loads the translation when the database is set up, reads the server URL
 * from the settings snapshot and checks whether the Windows service is installed. These fields
 * then decide which exit instructions the render tree shows. After initialization, renders start a
 * background task that stops the host and the startup services, and then starts the installed
 * Windows service if it is not running.
 */
using Oblatix.CyveTor.Server.Host.WindowsService;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Host;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.StartupServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Setup.Pages.Exit;

[Layout(typeof(ExitLayout))]
[Route("/exit")]
public class Exit : ComponentBase
{
    [Inject] public IHostApplicationLifetime ApplicationLifetime { get; set; } = null!;
    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
    [Inject] public TranslationService TranslationService { get; set; } = null!;
    [Inject] public StartupServiceController StartupServiceController { get; set; } = null!;
    [Inject] public SettingsFileUpdater SettingsFileUpdater { get; set; } = null!;
    [Inject] public IJSRuntime JsRuntime { get; set; } = null!;
    [Inject] public ILogger<Exit> Logger { get; set; } = null!;

    /// <summary>
    /// Read from the settings snapshot during initialization and shown as a link when the Windows
    /// service is installed; it stays empty until then.
    /// </summary>
    public string ServerUrl = "";

    public Translation? Translation;
    public bool IsInstalledAsService;
    /// <summary>
    /// Set only after initialization completes, so renders before that do not start the shutdown
    /// and the page first gets its content.
    /// </summary>
    private bool _initFinished = false;

    protected override async Task OnInitializedAsync()
    {
        await Task.Run(async () =>
        {
            var isDatabaseInitialized = SetupDatabaseServiceProvider.IsInitialized;

            // Without an initialized database no translation is loaded and Translation stays null,
            // so the page renders its fallbacks: a null title and empty message texts.
            if (isDatabaseInitialized)
            {
                Translation = await TranslationService.GetTranslationWithoutInvoice("en", default);
            }

            var appSettings = SettingsFileUpdater.GetSnapshot();
            var webConfiguration = new WebHostConfiguration(appSettings);
            ServerUrl = webConfiguration.Url;
            IsInstalledAsService = OperatingSystem.IsWindows() && WindowsServiceHelper.IsInstalled();
            if (IsInstalledAsService)
            {
                // Called only when the service is installed, which matches the branch of
                // BuildExitContent that shows the server link.
                await JsRuntime.InvokeVoidAsync("load3Seconds");
            }
        });
        _initFinished = true;
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // OnAfterRender runs after every render, so once initialization is done each later render
        // starts this task again; the ApplicationStopping check keeps StopApplication from being
        // requested once stopping has begun.
        if (_initFinished)
        {
            Task.Run(async () =>
            {
                try
                {
                    if (!ApplicationLifetime.ApplicationStopping.IsCancellationRequested)
                    {
                        Logger.LogInformation("Stopping application");
                        ApplicationLifetime.StopApplication();
                    }
                    try
                    {
                        // Startup services get up to one minute to stop. A failure here is logged
                        // and swallowed, so the restart callback below is still registered.
                        await StartupServiceController.StopAllServicesAsync(TimeSpan.FromMinutes(1),
                            CancellationToken.None);
                    }
                    catch (Exception stopServicesError)
                    {
                        Logger.LogError(stopServicesError, "Error stopping all services");
                    }

                    // If the host has already stopped when this runs, the token has already fired
                    // and Register invokes the callback at once.
                    ApplicationLifetime.ApplicationStopped.Register(() =>
                    {
                        // Starts the service only when it is installed and not already running, so
                        // the server carries on as a Windows service after the setup process
                        // exits.
                        if (OperatingSystem.IsWindows() && WindowsServiceHelper.IsInstalled() && !WindowsServiceHelper.IsRunning())
                        {
                            Logger.LogInformation("Starting CyveTor Server");
                            WindowsServiceHelper.Start();
                        }
                    });
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Error on after render Exit");
                }
            }).Forget();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Blazor's reconnection handling uses an element with this id in place of its default
        // dialog, so the connection loss caused by the shutdown shows this empty element instead.
        builder.AddMarkupContent(0, "<div id=\"components-reconnect-modal\"></div>\r\n");
        builder.OpenComponent<SettingsLayout>(1);
        builder.AddComponentParameter(2, "Title", Translation?.Mapper.GetValueOrDefault("setup.setupStoppedTitle"));
        builder.AddComponentParameter(3, "HideAllButtons", true);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildExitContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// On Windows with the service installed, this shows a message and a link to ServerUrl. On
    /// Windows without the service, it shows the executable path with start and also the bare path.
    /// On Linux or macOS it shows a message and the path, and on any other platform nothing.
    /// </summary>
    private void BuildExitContent(RenderTreeBuilder builder)
    {
        if (OperatingSystem.IsWindows())
        {
            if (IsInstalledAsService)
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "d-flex");
                builder.OpenElement(7, "p");
                // MarkupString inserts the translated text as raw HTML, whereas the instruction
                // texts below are added as plain encoded text.
                builder.AddContent(8, new MarkupString(Translation?.Mapper.GetValueOrDefault("setup.exitWindowsService") ?? ""));
                builder.CloseElement();
                builder.AddMarkupContent(9, "\r\n                ");
                builder.OpenElement(10, "a");
                builder.AddAttribute(11, "class", "ms-2");
                builder.AddAttribute(12, "href", ServerUrl);
                builder.AddContent(13, ServerUrl);
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            builder.OpenElement(14, "p");
            builder.AddContent(15, new MarkupString(Translation?.Mapper.GetValueOrDefault("setup.exitWindowsNotService") ?? ""));
            builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n            ");
            builder.OpenElement(17, "code");
            // With working directory C:\Setup this shows C:\Setup\CyveTorServer.exe start.
            builder.AddContent(18, SetupDirectoryService.CombinePathWithCurrentDirectory("CyveTorServer.exe"));
            builder.AddContent(19, " start");
            builder.CloseElement();
            builder.AddMarkupContent(20, "\r\n            <br>\r\n            <br>\r\n            <br>\r\n            ");
            builder.OpenElement(21, "p");
            builder.AddContent(22, Translation?.Mapper.GetValueOrDefault("setup.runFromCmdWindowsInstructions"));
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n            ");
            builder.OpenElement(24, "code");
            builder.AddContent(25, SetupDirectoryService.CombinePathWithCurrentDirectory("CyveTorServer.exe"));
            builder.CloseElement();
            return;
        }

        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        {
            builder.OpenElement(26, "p");
            builder.AddContent(27, new MarkupString(Translation?.Mapper.GetValueOrDefault("setup.exitLinux") ?? ""));
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n        <br>\r\n        ");
            builder.OpenElement(29, "p");
            builder.AddContent(30, Translation?.Mapper.GetValueOrDefault("setup.runFromCmdLinuxInstructions"));
            builder.CloseElement();
            builder.AddMarkupContent(31, "\r\n        <br>\r\n        ");
            builder.OpenElement(32, "code");
            builder.AddContent(33, SetupDirectoryService.CombinePathWithCurrentDirectory("CyveTorServer"));
            builder.CloseElement();
        }
    }
}

public static class SetupDirectoryService
{
    /// <summary>
    /// Resolves against the process's current working directory, not the executable's folder: with
    /// working directory /opt/app, CyveTorServer becomes /opt/app/CyveTorServer.
    /// </summary>
    public static string CombinePathWithCurrentDirectory(string path)
    {
        return Path.Combine(Directory.GetCurrentDirectory(), path);
    }
}
