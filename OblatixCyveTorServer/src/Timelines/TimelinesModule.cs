using Autofac;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Server.LegacyTimelines;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Reporting.Activities;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;
using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Server.Timelines;

/// <summary>
/// The timelines, their activities, device uploads, tags and auto-tags.
/// </summary>
public class TimelinesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Every type here is a single instance, so none may hold per-request state. The database
        // classes configure their document types once, in their constructors.
        builder.RegisterType<TimelineDatabase>().SingleInstance();
        builder.RegisterType<TimelineEnvironmentDatabase>().SingleInstance();
        builder.RegisterType<LegacyTimelineDatabase>().SingleInstance();
        builder.RegisterType<SqlActivityReportDatabase>().As<IActivityReportDatabase>().SingleInstance();
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<TimelineServiceHelper>().SingleInstance();
        builder.RegisterType<TimelineFilterFuncFactory>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterType<TimelineSourceRegistry>().SingleInstance();
        builder.RegisterType<LegacyTimelineChangeGenerator>().SingleInstance();
        // HttpContextAccessor is safe as a single instance because it resolves the current
        // request's context on each call.
        builder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>().SingleInstance();
        builder.RegisterType<WebRequest>().As<IWebRequest>().SingleInstance();
        builder.RegisterType<ErrorHelper>().SingleInstance();
        builder.RegisterType<TagService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<Uris>().As<IUris>().SingleInstance();
        builder.RegisterType<TagCombinationListControllerHelper>().SingleInstance();
        builder.RegisterType<ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<ServerAutoTagTimelineService>().SingleInstance();
        builder.RegisterType<TagEditorService>().SingleInstance();
        builder.RegisterType<LocalActivityReaderWithCaching>().SingleInstance();
        builder.RegisterType<AutoTagActivityReader>().SingleInstance();
        builder.RegisterType<LongRunningTaskRunner>().SingleInstance();
        builder.RegisterType<TransferAutoTagsToTagsForRangeService>().SingleInstance();
        // MyTimelinesModule registers its own types.
        builder.RegisterModule<MyTimelinesModule>();
    }
}
