/*
 * Blazor layout for setup pages that wraps page content in a titled info box, with a footer of
 * navigation buttons and an optional loading overlay. On initialization it subscribes to injected
 * loading-context notifications, storing their text and re-rendering, and loads the English
 * translation used for every button label. The OK, Next and Finish buttons and the Enter key all
 * run the same OnOk delegate, while Back and Cancel are plain links built from BackUrl. IsLoading
 * and CancellationTokenSource support two-way binding through their Changed callbacks, and Dispose
 * releases the subscription.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Oblatix.CyveTor.Server.Setup.Pages.Layouts
{
    /// <summary>
    /// Settings Layout
    /// </summary>
    public class SettingsLayout : ComponentBase, IDisposable
    {
        /// <summary>
        /// Backing field for CancellationTokenSource; when it is non-null during loading, the
        /// overlay shows a button that cancels this source.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        private bool _isLoading;

        private IDisposable _subscription;

        /// <summary>
        /// Stays null until the translation load in OnInitializedAsync completes, so earlier
        /// renders get null labels through the ?. lookups.
        /// </summary>
        public Translation Translation;

        /// <summary>
        /// Set from loading-context notifications; null hides the loading paragraph, while an empty
        /// string still renders an empty one.
        /// </summary>
        public string LoadingText;

        /// <summary>
        /// Content other than layout wrapping
        /// </summary>
        [Parameter]
        public RenderFragment ChildContent { get; set; }

        /// <summary>
        /// Buttons on the left on the footer
        /// </summary>
        [Parameter]
        public RenderFragment AdditionalFooterButtons { get; set; }

        /// <summary>
        /// Token source
        /// </summary>
        [Parameter]
        public CancellationTokenSource CancellationTokenSource
        {
            get => _cancellationTokenSource;
            set
            {
                // The equality check stops a re-supplied identical instance from raising
                // CancellationTokenSourceChanged, which would otherwise echo back through a
                // two-way binding on each parent render.
                if (_cancellationTokenSource == value) return;
                _cancellationTokenSource = value;
                // The callback task is not awaited, so the setter returns before the parent has
                // handled the change.
                CancellationTokenSourceChanged.InvokeAsync(value);
            }
        }

        /// <summary>
        /// Token source change callback
        /// </summary>
        [Parameter]
        public EventCallback<CancellationTokenSource> CancellationTokenSourceChanged { get; set; }

        /// <summary>
        /// Setup title
        /// </summary>
        [Parameter]
        public string Title { get; set; }

        /// <summary>
        /// If a Finish button should be displayed
        /// </summary>
        [Parameter]
        public bool ShowFinishButton { get; set; }

        /// <summary>
        /// If the Back button should be hidden
        /// </summary>
        [Parameter]
        public bool HideBackButton { get; set; }

        /// <summary>
        /// If Back, Finish, Next, Cancel and OK buttons should be hidden
        /// </summary>
        [Parameter]
        public bool HideAllButtons { get; set; }

        /// <summary>
        /// If additional footer buttons and the other buttons should be spread to both sides of the footer
        /// </summary>
        [Parameter]
        public bool OffsetAdditionalButtons { get; set; }
        
        /// <summary>
        /// If a Cancel and a OK buttons should be displayed
        /// </summary>
        [Parameter]
        public bool ShowOkCancelButtons { get; set; } = true;

        /// <summary>
        /// If next button should be displayed
        /// </summary>
        [Parameter]
        public bool ShowNextButton { get; set; } = true;

        /// <summary>
        /// If user should be able to trigger OnOk method with just pressing enter
        /// </summary>
        [Parameter]
        public bool AllowOnEnter { get; set; } = true;

        /// <summary>
        /// If contents are loading
        /// </summary>
        [Parameter]
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                // Same guard as CancellationTokenSource: only an actual change of value raises
                // IsLoadingChanged, and that task is not awaited either.
                if (_isLoading == value) return;
                _isLoading = value;
                IsLoadingChanged.InvokeAsync(value);
            }
        }
        
        /// <summary>
        /// If contents are loading change callback
        /// </summary>
        [Parameter]
        public EventCallback<bool> IsLoadingChanged { get; set; }

        /// <summary>
        /// Back button url
        /// </summary>
        [Parameter]
        public string BackUrl { get; set; }

        /// <summary>
        /// On OK method
        /// </summary>
        [Parameter]
        public Func<Task> OnOk { get; set; }

        /// <summary>
        /// <see cref="NavigationManager"/>
        /// </summary>
        [Inject]
        public NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// <see cref="TranslationServices.TranslationService"/>
        /// </summary>
        [Inject]
        public TranslationService TranslationService { get; set; }

        /// <summary>
        /// <see cref="ISetupDatabaseServiceProvider"/>
        /// </summary>
        [Inject]
        public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }
        
        /// <summary>
        /// Loading context observable
        /// </summary>
        [Inject]
        public IObservable<LoadingContextChanged> LogObservable { get; set; }

        /// <summary>
        /// The subscription is disposed with the component, so a left layout no longer receives
        /// loading-text updates.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Subscribing before the translation await means notifications that arrive during the
            // load are already captured into LoadingText.
            _subscription = LogObservable.Subscribe(OnLoadingContextChanged);
            // The language is fixed to "en" here, and the request cannot be cancelled.
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);
            await base.OnInitializedAsync();
        }

        private async Task OnEnter(KeyboardEventArgs e)
        {
            // The handler sits on the outer container, so key-up events bubbling from inputs
            // inside the page trigger it too. The code is lower-cased and compared with "enter",
            // so "Enter" matches but "NumpadEnter" does not. The call is skipped while loading,
            // when AllowOnEnter is false, or when OnOk is null.
            if (e.Code?.ToLowerInvariant() == "enter" && AllowOnEnter && !IsLoading && OnOk != null)
            {
                await OnOk();
            }
        }

        public void OnLoadingContextChanged(LoadingContextChanged loadingContextChanged)
        {
            LoadingText = loadingContextChanged.LoadingText;
            // Notifications can arrive off the renderer's thread, so StateHasChanged is dispatched
            // through InvokeAsync; the returned task is not awaited.
            InvokeAsync(StateHasChanged);
        }

        /// <inheritdoc />
        public void Dispose() => _subscription?.Dispose();

        /// <inheritdoc />
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "container content-container p-0");
            __builder.AddAttribute(2, "onkeyup", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, new Func<KeyboardEventArgs, Task>(OnEnter)));
            __builder.AddAttribute(3, "b-3aos6213il");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "loading-container");
            __builder.AddAttribute(6, "id", "loadingContainer");
            __builder.AddAttribute(7, "b-3aos6213il");
            // The overlay elements exist only while IsLoading is true. The loading-container div
            // itself is always rendered and also encloses the title and info box below.
            if (IsLoading)
            {
                __builder.OpenElement(8, "div");
                __builder.AddAttribute(9, "class", "is-loading");
                __builder.AddAttribute(10, "b-3aos6213il");
                // The inner row appears only when it has something to show: a loading text, a
                // cancel button, or both.
                if (LoadingText != null || CancellationTokenSource != null)
                {
                    __builder.OpenElement(11, "div");
                    __builder.AddAttribute(12, "class", "d-flex justify-content-between load");
                    __builder.AddAttribute(13, "b-3aos6213il");
                    if (LoadingText != null)
                    {
                        __builder.OpenElement(14, "p");
                        __builder.AddAttribute(15, "class", "loading-text mt-3 mb-0");
                        __builder.AddAttribute(16, "b-3aos6213il");
                        __builder.AddContent(17, LoadingText);
                        __builder.CloseElement();
                    }
                    if (CancellationTokenSource != null)
                    {
                        __builder.OpenElement(18, "button");
                        __builder.AddAttribute(19, "class", "btn btn-reports mb-2");
                        // The Cancel delegate is bound to the source instance present at this
                        // render, so a replaced CancellationTokenSource takes effect on the next
                        // render.
                        __builder.AddAttribute(20, "onclick", EventCallback.Factory.Create(this, new Action(CancellationTokenSource.Cancel)));
                        // With no text above it, the button is pushed down instead. For example,
                        // LoadingText "" renders an empty paragraph and still gets the 105px
                        // margin, while LoadingText "Copying" gets no extra style.
                        __builder.AddAttribute(21, "style", LoadingText is null or  "" ? "margin-top: 105px;" : "");
                        __builder.AddAttribute(22, "b-3aos6213il");
                        __builder.AddContent(23, Translation?.Mapper.GetValueOrDefault("cancel"));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "setup-title pb-3 d-flex");
            __builder.AddAttribute(26, "b-3aos6213il");
            __builder.AddMarkupContent(27, "<div class=\"logo me-2\" b-3aos6213il></div>\r\n            ");
            __builder.OpenElement(28, "h1");
            __builder.AddAttribute(29, "b-3aos6213il");
            // Title is followed by " - Setup"; a null Title leaves just " - Setup".
            __builder.AddContent(30, Title);
            __builder.AddContent(31, " - Setup");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(32, "\r\n        ");
            __builder.OpenElement(33, "div");
            __builder.AddAttribute(34, "class", "info-box rounded");
            __builder.AddAttribute(35, "b-3aos6213il");
            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "class", "mx-4 my-3");
            __builder.AddAttribute(38, "b-3aos6213il");
            __builder.AddContent(39, ChildContent);
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "\r\n            <br b-3aos6213il>\r\n            ");
            __builder.OpenElement(41, "div");
            // Offsetting puts the additional buttons at the left edge and the standard buttons at
            // the right; otherwise both groups are pushed to the right.
            __builder.AddAttribute(42, "class", OffsetAdditionalButtons ? "d-flex justify-content-between" : "d-flex justify-content-end");
            __builder.AddAttribute(43, "b-3aos6213il");
            __builder.OpenElement(44, "div");
            __builder.AddAttribute(45, "class", "ms-4");
            // When the standard buttons are hidden, the container of the additional buttons takes
            // the full footer width.
            __builder.AddAttribute(46, "style", HideAllButtons ? "width: 100%;" : "");
            __builder.AddAttribute(47, "b-3aos6213il");
            __builder.AddContent(48, AdditionalFooterButtons);
            __builder.CloseElement();
            __builder.AddMarkupContent(49, "\r\n                ");
            __builder.OpenElement(50, "div");
            __builder.AddAttribute(51, "class", "me-3 mb-3 d-flex");
            __builder.AddAttribute(52, "b-3aos6213il");
            if (!HideAllButtons)
            {
                // ShowOkCancelButtons defaults to true, so pages get OK/Cancel unless they turn it
                // off. If OnOk is null, this branch is skipped and the Next/Finish/Back branch
                // runs instead, which then shows only a Back link.
                if (ShowOkCancelButtons && OnOk != null)
                {
                    __builder.OpenElement(53, "button");
                    __builder.AddAttribute(54, "class", "btn btn-reports order-1");
                    __builder.AddAttribute(55, "onclick", EventCallback.Factory.Create(this, OnOk));
                    __builder.AddAttribute(56, "b-3aos6213il");
                    __builder.AddContent(57, Translation?.Mapper.GetValueOrDefault("ok"));
                    __builder.CloseElement();
                    // Cancel is offered only once the setup database provider reports that it is
                    // initialized; before that, the OK button stands alone.
                    if (SetupDatabaseServiceProvider.IsInitialized)
                    {
                        __builder.OpenElement(58, "a");
                        __builder.AddAttribute(59, "class", "btn btn-reports mx-2 order-2");
                        // Cancel and Back are plain links, not callbacks, so following them
                        // navigates without running OnOk. A null BackUrl concatenates as empty and
                        // links to the base URI.
                        __builder.AddAttribute(60, "href", NavigationManager.BaseUri + BackUrl);
                        __builder.AddAttribute(61, "b-3aos6213il");
                        __builder.AddContent(62, Translation?.Mapper.GetValueOrDefault("cancel"));
                        __builder.CloseElement();
                    }
                }
                else
                {
                    // Finish takes precedence over Next when both flags are set, and both require
                    // OnOk.
                    if (ShowFinishButton && OnOk != null)
                    {
                        __builder.OpenElement(63, "button");
                        __builder.AddAttribute(64, "class", "btn btn-reports order-4");
                        __builder.AddAttribute(65, "onclick", EventCallback.Factory.Create(this, OnOk));
                        __builder.AddAttribute(66, "b-3aos6213il");
                        __builder.AddContent(67, Translation?.Mapper.GetValueOrDefault("finish"));
                        __builder.CloseElement();
                    }
                    else if (ShowNextButton && OnOk != null)
                    {
                        __builder.OpenElement(68, "button");
                        __builder.AddAttribute(69, "class", "btn btn-reports order-4");
                        __builder.AddAttribute(70, "onclick", EventCallback.Factory.Create(this, OnOk));
                        __builder.AddAttribute(71, "b-3aos6213il");
                        __builder.AddContent(72, Translation?.Mapper.GetValueOrDefault("next"));
                        __builder.CloseElement();
                    }
                    // The order-3 class puts Back visually before the order-4 Next/Finish button,
                    // even though it is emitted after it.
                    if (!HideBackButton)
                    {
                        __builder.OpenElement(73, "a");
                        // The condition mirrors whether a Next or Finish button was rendered
                        // above: with one, Back gets margins on both sides; on its own, it gets
                        // only a left margin.
                        __builder.AddAttribute(74, "class", (ShowNextButton || ShowFinishButton) && OnOk != null ? "btn btn-reports mx-2 order-3" : "btn btn-reports ms-2 order-3");
                        __builder.AddAttribute(75, "href", NavigationManager.BaseUri + BackUrl);
                        __builder.AddAttribute(76, "b-3aos6213il");
                        __builder.AddContent(77, Translation?.Mapper.GetValueOrDefault("back"));
                        __builder.CloseElement();
                    }
                }
            }
            // Closes, in order, the button row, the footer, the info box, the loading container
            // and the outer container.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
