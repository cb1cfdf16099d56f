/*
 * Blazor setup page where the user picks the web host port, which is saved to the settings file
 * under web.host.portNumber and, if the user opts in, opened in the Windows firewall by an
 * elevated cmd.exe running netsh. Initialization loads the English translation and the stored
 * port, but only once the setup database provider reports it is initialized. OnOk first commits
 * the port, then runs the firewall step, and leaves for the index page only if that step left no
 * error message.
 */
using System.Diagnostics;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.SystemInformation;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.PortNumber;

public partial class PortNumber : ComponentBase {
    [Inject]
    public NavigationManager NavigationManager { get; set; }
    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }
    [Inject]
    public ILogger<PortNumber> Logger { get; set; }
    [Inject]
    public TranslationService TranslationService { get; set; }
    [Inject]
    public SettingsFileUpdater SettingsFileUpdater { get; set; }

    public Translation Translation = null!;
    /// <summary>
    /// Stays "8080" when the stored value is missing or not an integer, because the setter ignores
    /// such values.
    /// </summary>
    string _portInput = "8080";

    string PortInput {
        get => _portInput;
        // Keeps the last string that parses as an int; for example "80a" is dropped and the
        // previous value remains.
        set {
            if (int.TryParse(value, out var portNumber)) {
                _portInput = value;
            }
        }
    }
    public bool IsLoading = false;
    public string ErrorMessage = null!;
    bool _setFirewall = false;

    protected override async Task OnInitializedAsync() {
        if (SetupDatabaseServiceProvider.IsInitialized) {
            IsLoading = true;
            // Re-renders so the loading state shows before the awaited calls below.
            await InvokeAsync(StateHasChanged);
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);
            PortInput = SettingsFileUpdater.GetSnapshot().Get<string>("web.host.portNumber");
            IsLoading = false;
            await base.OnInitializedAsync();
        }
    }

    void OnChange(ChangeEventArgs args) {
        if (args.Value != null) {
            // Only the exact option value "yes" turns the firewall step on; any other value turns
            // it off.
            _setFirewall = args.Value.ToString() == "yes";
        }
    }

    void SetFirewall(string portNumber, string name = "CyveTorServer", string protocol = "TCP") {
        try {
            int port = int.Parse(portNumber);
            // In cmd, '&' runs the add even when the delete fails because no rule has that name,
            // so the rule is replaced rather than duplicated. A non-numeric port throws in
            // int.Parse and goes to the catch.
            string command = $"netsh advfirewall firewall delete rule name=\"{name}\" & netsh advfirewall firewall add rule " +
                               $"name={name} protocol={protocol} dir=in localport={port} action=allow"; 
            ExecuteCmdCommand(command);
        }
        catch (Exception e) {
            Logger.LogError(e, e.Message);
            ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.errorSettingFirewall");
        }
    }
    
    public static void ExecuteCmdCommand(string command, string workingDir = "", Process? process = null) {
        // A process made here is released here; a passed-in one stays with its caller.
        var created = process == null;
        // UseShellExecute with the runas verb asks Windows for elevation. /K would keep the shell
        // open, so the trailing exit closes it and lets WaitForExit return.
        process ??= new Process {
            StartInfo = {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "cmd.exe",
                UseShellExecute = true,
                Verb = "runas",
                Arguments = " /K " +  command + " & exit",
                WorkingDirectory = workingDir
            }
        };
        process!.Start();
        // Blocks the calling thread until cmd.exe ends.
        process.WaitForExit();
        if (created) {
            process.Dispose();
        }
    }

    async Task OnOk() {
        IsLoading = true;
        // Cleared so the check before navigating reflects only this attempt.
        ErrorMessage = null;
        await InvokeAsync(StateHasChanged);
        try {
            using (var updater = await SettingsFileUpdater.GetUpdaterAsync(CancellationToken.None)) {
                updater.Update("web.host.portNumber", PortInput, UpdateOptions.Partial);
                await updater.CommitAsync(CancellationToken.None);
                // The port is already committed here, so a firewall failure keeps the new port and
                // stays on the page with the error.
                if (_setFirewall) {
                    SetFirewall(PortInput);
                }
                if (string.IsNullOrEmpty(ErrorMessage)) {
                    NavigationManager.NavigateTo(Urls.Index());
                }
            }
        }
        finally {
            // Resets loading even when the update or commit throws; the exception itself still
            // propagates.
            IsLoading = false;
        }
    }
}
