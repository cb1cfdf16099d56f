/*
 * Renders the shared frame of a setup page: a title, the page content in an info box, a footer of
 * navigation buttons, and a loading overlay while IsLoading is true. On initialization it
 * subscribes to the injected loading-context stream, whose updates set LoadingText and request a
 * re-render, and then loads the English translation that supplies the button captions. The OK,
 * Finish and Next buttons and the Enter key all call the parent's OnOk. IsLoading and
 * CancellationTokenSource support two-way binding, and disposal ends the subscription.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Setup.Pages.Layouts;

public class SettingsLayout : ComponentBase, IDisposable
{
    #region Private Fields

    /// <summary>
    /// Added as a valueless attribute to every element, including elements written as raw markup,
    /// so style rules keyed on this attribute match all of the layout's own elements.
    /// </summary>
    private const string ScopeAttribute = "b-whmdahiuq6";

    private CancellationTokenSource _cancellationTokenSource;

    private bool _isLoading;

    /// <summary>
    /// Holds the loading-context subscription made in OnInitializedAsync and stays null until then.
    /// </summary>
    private IDisposable _subscription;

    #endregion

    #region Public Properties

    [Parameter]
    public RenderFragment ChildContent { get; set; }

    [Parameter]
    public RenderFragment AdditionalFooterButtons { get; set; }

    [Parameter]
    public CancellationTokenSource CancellationTokenSource
    {
        get => _cancellationTokenSource;
        set
        {
            // The equality guard stops a two-way binding from echoing the same value back through
            // the Changed callback. The callback is started but not awaited.
            if (_cancellationTokenSource == value)
                return;

            _cancellationTokenSource = value;
            CancellationTokenSourceChanged.InvokeAsync(value);
        }
    }

    [Parameter]
    public EventCallback<CancellationTokenSource> CancellationTokenSourceChanged { get; set; }

    [Parameter]
    public string Title { get; set; }

    [Parameter]
    public bool ShowOkCancelButtons { get; set; } = true;

    [Parameter]
    public bool ShowFinishButton { get; set; }

    [Parameter]
    public bool ShowNextButton { get; set; } = true;

    [Parameter]
    public bool HideBackButton { get; set; }

    [Parameter]
    public bool HideAllButtons { get; set; }

    [Parameter]
    public bool OffsetAdditionalButtons { get; set; }

    /// <summary>
    /// While true, the overlay is drawn and OnEnter ignores Enter. The setter uses the same
    /// guard-then-notify pattern as CancellationTokenSource.
    /// </summary>
    [Parameter]
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (_isLoading == value)
                return;

            _isLoading = value;
            IsLoadingChanged.InvokeAsync(value);
        }
    }

    [Parameter]
    public EventCallback<bool> IsLoadingChanged { get; set; }

    /// <summary>
    /// Appended to NavigationManager.BaseUri, which ends in a slash, for the Back and Cancel links.
    /// So "setup/db" gives the base address followed by setup/db, and null gives just the base
    /// address.
    /// </summary>
    [Parameter]
    public string BackUrl { get; set; }

    [Parameter]
    public bool AllowOnEnter { get; set; } = true;

    /// <summary>
    /// One action serves OK, Finish, Next and Enter. When it is null, none of those buttons render
    /// and Enter does nothing.
    /// </summary>
    [Parameter]
    public Func<Task> OnOk { get; set; }

    [Inject]
    public NavigationManager NavigationManager { get; set; }

    [Inject]
    public TranslationService TranslationService { get; set; }

    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

    [Inject]
    public IObservable<LoadingContextChanged> LogObservable { get; set; }

    /// <summary>
    /// Stays null until OnInitializedAsync has loaded it, so every caption lookup uses ?. and can
    /// render empty text on the first pass.
    /// </summary>
    public Translation Translation;

    public string LoadingText;

    #endregion


    #region Lifecycle Methods

    protected override async Task OnInitializedAsync()
    {
        // The subscription ends when the layout is disposed.
        _subscription = LogObservable.Subscribe(OnLoadingContextChanged);

        // Captions always use the fixed language code "en", fetched without cancellation.
        Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);

        await base.OnInitializedAsync();
    }

    #endregion

    #region Rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container content-container p-0");
        // Key-up events from elements inside the container bubble to this div, so pressing Enter
        // in a child input can reach OnOk through OnEnter.
        builder.AddAttribute(2, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnEnter));
        builder.AddAttribute(3, ScopeAttribute);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "loading-container");
        builder.AddAttribute(6, "id", "loadingContainer");
        builder.AddAttribute(7, ScopeAttribute);

        if (IsLoading)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "is-loading");
            builder.AddAttribute(10, ScopeAttribute);

            // The text-and-cancel row is drawn only when it has something to hold. An empty but
            // non-null LoadingText still creates the row.
            if (LoadingText != null || CancellationTokenSource != null)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "d-flex justify-content-between load");
                builder.AddAttribute(13, ScopeAttribute);

                if (LoadingText != null)
                {
                    builder.OpenElement(14, "p");
                    builder.AddAttribute(15, "class", "loading-text mt-3 mb-0");
                    builder.AddAttribute(16, ScopeAttribute);
                    builder.AddContent(17, LoadingText);
                    builder.CloseElement();
                }

                if (CancellationTokenSource != null)
                {
                    builder.OpenElement(18, "button");
                    builder.AddAttribute(19, "class", "btn btn-reports mb-2");
                    // Binds Cancel on the source present at this render. A source swapped in later
                    // is picked up on the next render.
                    builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancellationTokenSource.Cancel));
                    // The fixed top margin applies only when LoadingText is null or empty: "" gets
                    // the margin, while "Saving" does not.
                    builder.AddAttribute(21, "style", string.IsNullOrEmpty(LoadingText) ? "margin-top: 105px;" : "");
                    builder.AddAttribute(22, ScopeAttribute);
                    builder.AddContent(23, Translation?.Mapper.GetValueOrDefault("cancel"));
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "setup-title pb-3 d-flex");
        builder.AddAttribute(26, ScopeAttribute);
        builder.AddMarkupContent(27, "<div class=\"logo me-2\" " + ScopeAttribute + "></div>\r\n            ");
        builder.OpenElement(28, "h1");
        builder.AddAttribute(29, ScopeAttribute);
        builder.AddContent(30, Title);
        builder.AddContent(31, " - Setup");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(32, "\r\n        ");

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "info-box rounded");
        builder.AddAttribute(35, ScopeAttribute);

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "mx-4 my-3");
        builder.AddAttribute(38, ScopeAttribute);
        builder.AddContent(39, ChildContent);
        builder.CloseElement();

        builder.AddMarkupContent(40, "\r\n            <br " + ScopeAttribute + ">\r\n            ");

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", OffsetAdditionalButtons ? "d-flex justify-content-between" : "d-flex justify-content-end");
        builder.AddAttribute(43, ScopeAttribute);

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "ms-4");
        // With all standard buttons hidden, the additional-buttons block takes the full footer
        // width.
        builder.AddAttribute(46, "style", HideAllButtons ? "width: 100%;" : "");
        builder.AddAttribute(47, ScopeAttribute);
        builder.AddContent(48, AdditionalFooterButtons);
        builder.CloseElement();

        builder.AddMarkupContent(49, "\r\n                ");

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "me-3 mb-3 d-flex");
        builder.AddAttribute(52, ScopeAttribute);

        if (!HideAllButtons)
        {
            // OK/Cancel mode needs both the flag and an OnOk. Because ShowOkCancelButtons defaults
            // to true, a page without OnOk falls through to the other branch, where only Back can
            // appear.
            if (ShowOkCancelButtons && OnOk != null)
            {
                builder.OpenElement(53, "button");
                builder.AddAttribute(54, "class", "btn btn-reports order-1");
                builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
                builder.AddAttribute(56, ScopeAttribute);
                builder.AddContent(57, Translation?.Mapper.GetValueOrDefault("ok"));
                builder.CloseElement();

                // Cancel is shown only once the setup database service reports it is initialized.
                // Before that, only OK appears.
                if (SetupDatabaseServiceProvider.IsInitialized)
                {
                    builder.OpenElement(58, "a");
                    builder.AddAttribute(59, "class", "btn btn-reports mx-2 order-2");
                    builder.AddAttribute(60, "href", NavigationManager.BaseUri + BackUrl);
                    builder.AddAttribute(61, ScopeAttribute);
                    builder.AddContent(62, Translation?.Mapper.GetValueOrDefault("cancel"));
                    builder.CloseElement();
                }
            }
            else
            {
                // Finish takes precedence over Next when both flags are set, and each also needs
                // OnOk.
                if (ShowFinishButton && OnOk != null)
                {
                    builder.OpenElement(63, "button");
                    builder.AddAttribute(64, "class", "btn btn-reports order-4");
                    builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
                    builder.AddAttribute(66, ScopeAttribute);
                    builder.AddContent(67, Translation?.Mapper.GetValueOrDefault("finish"));
                    builder.CloseElement();
                }
                else if (ShowNextButton && OnOk != null)
                {
                    builder.OpenElement(68, "button");
                    builder.AddAttribute(69, "class", "btn btn-reports order-4");
                    builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
                    builder.AddAttribute(71, ScopeAttribute);
                    builder.AddContent(72, Translation?.Mapper.GetValueOrDefault("next"));
                    builder.CloseElement();
                }

                // The order-3 and order-4 classes place Back before Finish or Next on screen,
                // though it is emitted after them. Its margin is mx-2 when a forward button sits
                // beside it and ms-2 otherwise.
                if (!HideBackButton)
                {
                    builder.OpenElement(73, "a");
                    builder.AddAttribute(74, "class", (ShowNextButton || ShowFinishButton) && OnOk != null ? "btn btn-reports mx-2 order-3" : "btn btn-reports ms-2 order-3");
                    builder.AddAttribute(75, "href", NavigationManager.BaseUri + BackUrl);
                    builder.AddAttribute(76, ScopeAttribute);
                    builder.AddContent(77, Translation?.Mapper.GetValueOrDefault("back"));
                    builder.CloseElement();
                }
            }
        }

        // Closes, innermost first, the button bar, footer row, info box, loading container and
        // outer container. The loading container therefore wraps the title and content as well.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Ignores keys whose Code is not "enter" (case-insensitive). It also does nothing when Enter
    /// is disabled, a load is running or OnOk is null.
    /// </summary>
    private async Task OnEnter(KeyboardEventArgs args)
    {
        if (args.Code?.ToLowerInvariant() != "enter" || !AllowOnEnter || IsLoading || OnOk == null)
            return;

        await OnOk();
    }

    /// <summary>
    /// It may run on whatever thread the observable publishes from, so it sets the field and then
    /// schedules StateHasChanged on the component's dispatcher via InvokeAsync. It leaves IsLoading
    /// unchanged.
    /// </summary>
    public void OnLoadingContextChanged(LoadingContextChanged loadingContextChanged)
    {
        LoadingText = loadingContextChanged.LoadingText;

        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The null check covers disposal that happens before OnInitializedAsync has subscribed.
    /// </summary>
    public void Dispose() => _subscription?.Dispose();

    #endregion
}
