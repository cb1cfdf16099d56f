/*
 * Registers the productivity and categories services with the Autofac container: report readers
 * and query helpers, the automatic category assignment pipeline with its web categorisation
 * client, the assignments database and reader, and the API key providers.
 */
using Autofac;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Productivity;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings.Database;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public static class ProductivityAndCategoriesConfigurationExtensions
{
    public static ContainerBuilder RegisterProductivityAndCategories(this ContainerBuilder builder)
    {
        // SingleInstance types are created once and shared by every scope that resolves them for
        // the container's lifetime.
        builder.RegisterType<UserHourGroupTimeReader>().SingleInstance();
        builder.RegisterType<CommonReportingQueries>().SingleInstance();
        builder.RegisterType<AdminTopGroupReport>().SingleInstance();
        // These three get one instance per lifetime scope, so any state they hold is not shared
        // between scopes.
        builder.RegisterType<ProductivityAndCategoriesActivityReader>().InstancePerLifetimeScope();
        builder.RegisterType<CategoriesRequestSourceDataReader>().InstancePerLifetimeScope();
        builder.RegisterType<CategoriesService>().InstancePerLifetimeScope();

        builder.RegisterType<WebCatClient>().SingleInstance();
        builder.RegisterType<CategoriesAutomaticAssignmentService>().SingleInstance();
        builder.RegisterType<AutomaticCategoriesUpdateRunningProvider>().SingleInstance();
        builder.RegisterType<CategoriesAutomaticAssignmentScheduler>().SingleInstance();
        builder.RegisterType<CategoriesAutomaticAssignmentScheduler>().SingleInstance();

        // AsSelf plus As<...> lets the same singleton be resolved by its own type and through the
        // listed interface, for example among all IDocumentDatabase or ICacheThings registrations.
        builder.RegisterType<ProductivityAssignmentsDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<ProductivityAssignmentsReader>().AsSelf().As<ICacheThings>().SingleInstance();

        builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();

        // Without AsSelf, ApiKeyProvider can be resolved only as IWebCatApiKeyProvider, while
        // CacheWebCatApiKeyProvider is registered only as its own type.
        builder.RegisterType<ApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        builder.RegisterType<CacheWebCatApiKeyProvider>().SingleInstance();

        return builder;
    }
}
