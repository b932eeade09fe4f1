/*
 * Builds the web host on an Autofac container, registers the server's services and a Basic
 * authentication scheme as the default, then sets up process-wide static state before serving.
 * Once Build returns, the code fixes the data directory, the database connection string and
 * schema, the directory file path, the loaded keys and the application logger. All of this happens
 * before Run, so every request sees it already in place. A middleware at the head of the pipeline
 * turns three exception types into 403, 404 or 400 responses whose body is the message.
 */
using System.DirectoryServices.AccountManagement;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Tagging;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.Services.AddControllers().AddNewtonsoftJson();
builder.Services.AddHttpContextAccessor();
// Every request is authenticated by SignInStandIn. The tests send a Basic header that carries only
// a user name, and the same endpoints refuse requests that have no header.
builder.Services.AddAuthentication(SignInStandIn.Name)
    .AddScheme<AuthenticationSchemeOptions, SignInStandIn>(SignInStandIn.Name, null);
builder.Services.AddAuthorization();

builder.Host.ConfigureContainer<ContainerBuilder>(container =>
{
    container.RegisterModule<RegistrationModule>();
    container.RegisterModule<MyTimelinesModule>();
    container.RegisterType<HttpAuthorizationTokenAccessor>().As<IAuthorizationTokenAccessor>().InstancePerLifetimeScope();
    container.RegisterType<UserDatabase>().As<IUserDatabase>().InstancePerLifetimeScope();
    container.RegisterType<TimelineService>().As<ITimelineService>().InstancePerLifetimeScope();
    // This is a single instance, so every request and the root provider share the same locks.
    // TimelineTests takes a lock from factory.Services and a merge request then waits on that same
    // lock.
    container.RegisterType<TimelineLockService>().SingleInstance();
    container.RegisterType<UserService>().AsSelf().As<IUserService>().InstancePerLifetimeScope();
    container.RegisterTypes(typeof(DbConnections), typeof(GlobalAppSettings), typeof(LicenseReader), typeof(LicenseWriter), typeof(ServerTagTimelineService),
        typeof(TagImportService), typeof(ServerRoleDatabase), typeof(TeamDatabase), typeof(LeaveService), typeof(LeaveTypeDatabase), typeof(PasswordHasher),
        typeof(ScreenshotsDiagnosticsService), typeof(TokenGenerator), typeof(NotificationService), typeof(TagCombinationListDatabase),
        typeof(AnnualLeaveDatabase), typeof(ErrorHelper)).InstancePerLifetimeScope();
    // The directory finder and the scope factory are singletons, while most other services are
    // created anew for each lifetime scope, that is, for each request.
    container.RegisterType<DirectoryWindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
    container.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().SingleInstance();
    container.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().InstancePerLifetimeScope();
});

var app = builder.Build();

// The data directory comes from configuration and environment, and ServerFactory points it at a
// fresh temporary folder through the DataDir setting.
var dataDir = DbConnections.DataDir(app.Configuration, app.Environment);
Directory.CreateDirectory(dataDir);
// ConnectionString is static, so starting a second server in the same process replaces it for
// every DbConnections. For this reason the tests disable parallel runs.
DbConnections.ConnectionString = $"Data Source={Path.Combine(dataDir, "Server.db")}";
// The schema can only be created after the connection string above is set.
DbConnections.CreateSchema();
// When the setting is empty or missing, the path is null, so ValidateCredentials rejects every
// user. A relative value is resolved against the content root.
PrincipalContext.DirectoryFile = string.IsNullOrEmpty(app.Configuration["DirectoryFile"]) ? null : Path.Combine(app.Environment.ContentRootPath, app.Configuration["DirectoryFile"]!);
// Keys are loaded once per start, after the data directory exists and the database schema has been
// created.
app.Services.GetRequiredService<KeyLoader>().Load();
ApplicationLog.Logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Application");

// This middleware is registered before authentication, so it wraps everything that runs later,
// including controllers. Only the three filtered exception types are caught; any other exception,
// such as a TimeoutException, passes through and ends as a 500.
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (Exception exception) when (exception is NotAuthorizedException or NotFoundException or OperationValidationException)
    {
        // Mapping: NotAuthorizedException gives 403, NotFoundException gives 404, and
        // OperationValidationException, the only remaining case the filter lets through, gives
        // 400.
        context.Response.StatusCode = exception switch
        {
            NotAuthorizedException => StatusCodes.Status403Forbidden,
            NotFoundException => StatusCodes.Status404NotFound,
            _ => StatusCodes.Status400BadRequest
        };
        await context.Response.WriteAsync(exception.Message);
    }
});
// Authentication has to run before authorization so that the user from the Basic header is known
// when access is checked.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program;
