/*
 * Lets setup choose whether the web host serves only HTTPS, and which local-machine certificate is
 * bound to its port. OnInitializedAsync fills the public fields the page binds to: the certificate
 * list, the English translation and the current protocol setting. OnOk writes the protocol back to
 * the settings file. When HTTPS is on and a certificate is chosen, it also runs netsh through
 * cmd.exe to replace and then verify the port's SSL binding. IsLoading and ErrorMessage report
 * progress and failure from both methods to the page.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Components;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Https;

public partial class Https
{
    /// <summary>
    /// Runs the command in a hidden cmd.exe, elevated through the runas verb with shell execute,
    /// and blocks until it exits; "&amp; exit" closes the /K shell after the command. A passed-in
    /// process starts with its own StartInfo, so command and workingDir are then ignored. The exit
    /// code and output are never read.
    /// </summary>
    public static void ExecuteCmdCommand(string command, string workingDir = "",
        Process? process = null)
    {
        var proc = process;
        if (process == null)
        {
            proc = new Process();
            proc.StartInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "cmd.exe",
                UseShellExecute = true,
                Verb = "runas",
                Arguments = $" /K {command} & exit",
                WorkingDirectory = workingDir
            };
        }
        proc.Start();
        proc.WaitForExit();
        // A process made here is released here; a passed-in one stays with its caller.
        if (process == null)
        {
            proc.Dispose();
        }
    }

    public Translation? Translation;
    public bool OnlyHttps;
    /// <summary>
    /// Holds the serial number of the chosen certificate; OnOk matches it against Certificates to
    /// find the thumbprint.
    /// </summary>
    public string? CertificateSerialNumber;
    public CertificateOption[]? Certificates;
    public bool IsLoading;
    public string? ErrorMessage;

    [Inject] public NavigationManager? NavigationManager { get; set; }
    [Inject] public ISetupDatabaseServiceProvider? SetupDatabaseServiceProvider { get; set; }
    [Inject] public ILogger<Https>? Logger { get; set; }
    [Inject] public TranslationService? TranslationService { get; set; }
    [Inject] public SettingsFileUpdater? SettingsFileUpdater { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // Until the setup database is initialized, all fields stay at their defaults: no
        // certificates, no translation, and OnlyHttps false.
        if (!SetupDatabaseServiceProvider.IsInitialized)
        {
            return;
        }

        IsLoading = true;
        // Renders the loading state before the store and the settings are read.
        await InvokeAsync(StateHasChanged);

        try
        {
            // This store is the machine's personal ("My") store. It opens only on Windows; an
            // unopened store lists no certificates.
            var store = new X509Store(StoreLocation.LocalMachine);
            if (OperatingSystem.IsWindows())
                store.Open(OpenFlags.ReadOnly);
            Certificates = store.Certificates
                .Select(certificate => new CertificateOption
                    { Title = certificate.Subject ?? string.Empty, Certificate = certificate }).ToArray();
            
            Translation = await TranslationService.GetTranslationWithoutInvoice("en");

            // A missing protocol counts as "http", so OnlyHttps is true only when the setting is
            // exactly "https".
            OnlyHttps = (SettingsFileUpdater.GetSnapshot().Get<string>("web.host.protocol") ?? "http") == "https";

            await base.OnInitializedAsync();
        }
        catch (Exception e)
        {
            // Translation is still null here if the failure came before it was loaded.
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
            Logger.LogError(e, e.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    async Task OnOk()
    {
        ErrorMessage = string.Empty;
        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            // Unchecking OnlyHttps stores null rather than "http" as the protocol.
            var protocol = OnlyHttps ? "https" : null;
            using var updater = await SettingsFileUpdater.GetUpdaterAsync();
            updater.Update("web.host.protocol", protocol);
            await updater.CommitAsync();

            // The SSL binding is touched only for HTTPS with a chosen certificate; otherwise the
            // page goes straight to the index after the commit.
            if (!string.IsNullOrEmpty(CertificateSerialNumber) && protocol != null)
            {
                const string appId = "{4780cfe6-2b27-4089-901f-e7762c8ea68f}";
                // Removing every non-hex character keeps the thumbprint and port to digits and
                // letters a-f inside the command lines; for example, a port of " 8,443" becomes
                // "8443".
                var regex = new Regex("[^0-9a-fA-F]");
                // Single throws when no certificate, or more than one, has the chosen serial
                // number, and the catch shows that error. If Certificates is null, the thumbprint
                // is empty.
                var certThumbprint = regex.Replace(
                    Certificates?.Single(option => option.Certificate.SerialNumber == CertificateSerialNumber).Certificate
                        .Thumbprint ?? string.Empty,
                    string.Empty);
                var httpPortNumber = regex.Replace(
                    SettingsFileUpdater.GetSnapshot().Get<string>("web.host.portNumber") ?? "8080", string.Empty);

                var deleteCertCommand = @$"netsh http delete sslcert ipport=0.0.0.0:{httpPortNumber}";
                var registerCertCommand = @$"netsh http add sslcert appid=""{appId}"" " +
                                          $"ipport=0.0.0.0:{httpPortNumber} certhash={certThumbprint}";
                var checkCertCommand = @$"netsh http show sslcert ipport=0.0.0.0:{httpPortNumber}";

                StringBuilder certOutputBuilder = new StringBuilder();
                // The old binding on the port is deleted first so that the add can take its place;
                // neither command's result is checked until the show command below.
                ExecuteCmdCommand(deleteCertCommand);
                ExecuteCmdCommand(registerCertCommand);

                // The check lists the binding of the port; without the certificate's hash there
                // the binding failed.
                using var cmd = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "cmd.exe",
                        UseShellExecute = false,
                        Verb = "runas",
                        Arguments = $" /K {checkCertCommand} & exit"
                    }
                };
                cmd.OutputDataReceived += (_, args) =>
                {
                    if (args.Data != null) certOutputBuilder.AppendLine(args.Data);
                };
                cmd.Start();
                cmd.BeginOutputReadLine();
                await cmd.WaitForExitAsync();
                // The comparison ignores case, so a hash printed in lower case still matches the
                // thumbprint.
                if (!certOutputBuilder.ToString().Contains(certThumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    // The message carries the command and its full output into ErrorMessage and
                    // the log.
                    throw new InvalidOperationException($"{checkCertCommand}: {certOutputBuilder}");
                }
            }

            NavigationManager.NavigateTo(Urls.Index());
        }
        catch (Exception e)
        {
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
            Logger.LogError(e, e.Message);
            // IsLoading is reset only on failure; on success it stays true while the page
            // navigates away.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Shows the validity range as dates only, dropping the times, with each date formatted in the
    /// current culture.
    /// </summary>
    static string FormatCertificateDates(DateTime notBefore, DateTime notAfter)
    {
        return
            $"({DateOnly.FromDateTime(notBefore)} - {DateOnly.FromDateTime(notAfter)})";
    }
}
