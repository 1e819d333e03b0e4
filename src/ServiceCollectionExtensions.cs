/*
 * Wires the history module into an application. AddHistory registers a read-write and a read-only
 * context on separate connection strings. UseHistory then migrates the database and configures
 * Audit.NET globally to write events into the same History table, whose names it reads from the EF
 * model. UseHistory must run after AddHistory, because it resolves the context and the HTTP
 * context accessor registered there.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using AutoMapper;
using System.Reflection;
using dalrimex.History.Persistence.DbContexts;
using dalrimex.History.Persistence.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using dalrimex.EntityFrameworkCore.Extensions;
using Microsoft.AspNetCore.Builder;
using dalrimex.History.Domain.Histories;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using Audit.Core;
using System.Text.Json;
using System.Text.Json.Serialization;
using Audit.PostgreSql.Configuration;

namespace dalrimex.History
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddHistory(this IServiceCollection services, IConfiguration configuration)
        {
            string? connectionString = configuration.GetConnectionString(Constants.ConnectionStringsName);
            string? readConnectionString = configuration.GetConnectionString(Constants.ReadConnectionStringsName);

            // Both the context and its options are scoped, so each scope gets its own instance;
            // migrations live in the Persistence assembly.
            services.AddDbContext<HistoryDbContext>(opt => opt.UseNpgsql(connectionString, b => b.MigrationsAssembly("Persistence")), contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);
            // Dynamic JSON lets the read context materialize History.Data from jsonb. The write
            // context keeps a plain connection string, which UseHistory hands to Audit.NET with its
            // password; a data source would drop the password from it.
            services.AddDbContext<ReadHistoryDbContext>(opt => opt.UseNpgsql(readConnectionString, b => b.MigrationsAssembly("Persistence").ConfigureDataSource(d => d.EnableDynamicJson())), contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);
            services.AddHttpContextAccessor();

            return services;
        }

        public static void AddHistory(this IMapperConfigurationExpression mapperConfigurationExpression)
        {
            mapperConfigurationExpression.AddMaps(Assembly.GetExecutingAssembly());
        }

        public static IApplicationBuilder UseHistory(this IApplicationBuilder app)
        {
            // This scope exists only to resolve the write context at startup; the audit callback
            // later keeps using the same provider.
            IServiceProvider serviceProvider = app.ApplicationServices.CreateScope().ServiceProvider;
            using HistoryDbContext context = serviceProvider.GetRequiredService<HistoryDbContext>();
            context.Database.Migrate();
            // Runs after Migrate so it sees the migrated schema; the call is awaited
            // synchronously.
            context.ReloadPostgresTypes().GetAwaiter().GetResult();

            ConfigureAuditNet(context, serviceProvider);

            return app;
        }

        const string AnonymousUser = "anonymous";

        private static void ConfigureAuditNet(HistoryDbContext dbContext, IServiceProvider serviceProvider)
        {
            ConfigureAuditNetPostgreSql(dbContext);
            ConfigureAuditNetJsonSettings();
            ConfigureAuditNetUser(serviceProvider);
        }

        private static void ConfigureAuditNetPostgreSql(HistoryDbContext dbContext)
        {
            // Table, schema and column names come from the EF model rather than from constants, so
            // they reflect any naming conventions applied in OnModelCreating.
            var entityType = dbContext.Model.FindEntityType(typeof(Domain.Histories.History));
            var storeObjectIdentifier = StoreObjectIdentifier.Table(entityType!.GetTableName()!, entityType.GetSchema());

            // Audit.NET writes each event as JSON into the Data column, which History.Data later
            // reads back.
            Configuration.Setup()
                .UsePostgreSql(config =>
                config.ConnectionString(dbContext.Database.GetConnectionString())
                    .Schema(storeObjectIdentifier.Schema)
                    .TableName(storeObjectIdentifier.Name)
                    .DataColumn(entityType.GetProperty("Data")!.GetColumnName(storeObjectIdentifier), DataType.JSON)
                );
        }

        private static void ConfigureAuditNetJsonSettings()
        {
            // This assignment replaces Audit.NET's JSON options entirely, and enum values are
            // written by name instead of as integers.
            Configuration.JsonSettings = new()
            {
                Converters = { new JsonStringEnumConverter() },
            };
        }

        private static void ConfigureAuditNetUser(IServiceProvider serviceProvider)
        {
            // Runs before each audit event is saved. Outside a request HttpContext is null, so the
            // User field is stored as null.
            Configuration.AddCustomAction(ActionType.OnEventSaving, auditScope =>
            {
                // Each event resolves the accessor from the provider captured at startup.
                // IHttpContextAccessor is registered as a singleton, so it still returns the
                // current request's context.
                var httpContextAccessor = serviceProvider.GetRequiredService<IHttpContextAccessor>();
                ClaimsPrincipal? user = httpContextAccessor.HttpContext?.User;
                User? historyUser = null;
                if (user != null)
                {
                    Claim? sub = user.FindFirst("sub");
                    if (sub != null)
                    {
                        // Only the sub claim is used, and it must be a GUID string or the Guid
                        // constructor throws FormatException. The email and both names are set to
                        // "anonymous" rather than taken from claims.
                        historyUser = new User
                        {
                            Id = new(sub.Value),
                            Email = AnonymousUser,
                            Firstname = AnonymousUser,
                            Lastname = AnonymousUser,
                        };
                    }
                }
                // Stored as the User custom field of the event, in the shape of the User class.
                auditScope.SetCustomField<User?>("User", historyUser);
            });
        }
    }
}
