using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting.WindowsServices;
using NSwag;
using NSwag.Generation.AspNetCore;
using NSwag.Generation.Processors.Security;
using Serilog;
using SmartCard.Core.Drivers;
using SmartCard.Drivers.PCSC;
using SmartCard.Core.Services;

namespace SmartCardWebAPI
{
    /// <summary>
    /// Smart Card Web API Application
    /// Web API for reading Smart Card (Driver) data
    /// Designed for use by a web application client
    /// Runs as a Windows Service when installed, or as a console app for development
    /// </summary>
    /// <remarks>
    /// This application exposes HTTP/HTTPS endpoints for smart card operations:
    /// - Connect to smart card readers
    /// - Read driver card data and activities
    /// - Check smart card status
    /// 
    /// The application targets .NET 10 and uses dependency injection for service management.
    /// Swagger/OpenAPI is enabled in development mode only for security.
    /// </remarks>
    internal class Program
    {
        /// <summary>
        /// Main entry point for the application
        /// Configures services, middleware, and runs the web application
        /// Supports both Windows Service and Console modes
        /// </summary>
        /// <param name="args">Command line arguments passed to the application</param>
        /// <remarks>
        /// Configuration loaded from:
        /// - appsettings.json (base configuration)
        /// - appsettings.Development.json (development overrides)
        /// - Environment variables and command line arguments
        /// 
        /// Services registered:
        /// - Serilog for structured logging
        /// - PCSC smart card driver for hardware access
        /// - Smart card services for business logic
        /// - CORS policy for web client access
        /// - NSwag OpenAPI/Swagger documentation
        /// 
        /// Windows Service Support:
        /// - UseWindowsService() enables running as a Windows Service
        /// - Application detects service mode via WindowsServiceHelpers.IsWindowsService()
        /// - Logs to same file location regardless of run mode
        /// </remarks>
        private static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);

            builder.Host.UseWindowsService();

            // Configure Kestrel
            builder.WebHost.ConfigureKestrel((context, options) =>
            {
                // Configure Kestrel server limits and options
                // These settings are read from appsettings.json
                options.Configure(context.Configuration.GetSection("Kestrel"));
            });

            // Configure Serilog with console and daily rolling file output
            var logPath = builder.Environment.ContentRootPath;
            Log.Logger = new LoggerConfiguration()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(Path.Combine(logPath, "logs", "log-.txt"),
                    rollingInterval: RollingInterval.Day,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    retainedFileCountLimit: 7,
                    fileSizeLimitBytes: 1_073_741_824)
                .CreateLogger();

            builder.Services.AddLogging();
            builder.Services.AddSingleton<Microsoft.Extensions.Logging.ILogger>(sp => sp.GetRequiredService<ILoggerFactory>().CreateLogger("SmartCardServices"));
            builder.Services.AddSingleton(Log.Logger);

            // Register smart card driver
            builder.Services.AddSingleton<PcscSmartCardDriver>();
            builder.Services.AddSingleton<ISmartCardDriver, WindowsSmartCardDriver>();
            builder.Services.AddSingleton<SmartCardService>();
            builder.Services.AddSingleton<VUDddService>();

            // Configure CORS
            var allowedOrigins = builder.Configuration.GetSection("Cors:AllowedOrigins").Get<string[]>() ?? [];
            builder.Services.AddCors(options =>
            {
                options.AddPolicy("AllowSpecificOrigin", policy =>
                {
                    // Only allow CORS when specific origins are configured
                    if (allowedOrigins.Length > 0)
                    {
                        policy.WithOrigins(allowedOrigins)
                              .AllowAnyHeader()
                              .AllowAnyMethod();
                    }
                    // If no origins configured, CORS is effectively disabled
                });
            });

            builder.Services.AddControllers();
            builder.Services.AddEndpointsApiExplorer();

            // Configure NSwag OpenAPI/Swagger
            builder.Services.AddOpenApiDocument(config =>
            {
                config.Title = "Smart Card Web API";
                config.Version = "v1";
                config.Description = "API for interacting with Smart Card reader";
                config.AddSecurity("Token", new NSwag.OpenApiSecurityScheme
                {
                    Type = OpenApiSecuritySchemeType.ApiKey,
                    Name = "token",
                    In = OpenApiSecurityApiKeyLocation.Header,
                    Description = "RSA Token required for authentication"
                });
                config.OperationProcessors.Add(new AspNetCoreOperationSecurityScopeProcessor("Token"));
            });

            var app = builder.Build();

            var isWindowsService = WindowsServiceHelpers.IsWindowsService();

            Log.Information($"SmartCardWebAPI starting in {(isWindowsService ? "Windows Service" : "Console")} mode");

            
            // Configure the HTTP request pipeline
            if (app.Environment.IsDevelopment())
            {
                app.UseOpenApi();
                app.UseSwaggerUI(options =>
                {
                    options.SwaggerEndpoint("/swagger/v1/swagger.json", "Smart Card Web API v1");
                    options.RoutePrefix = "swagger";
                });
            }

            // Add global exception handler
            app.UseExceptionHandler(errorApp =>
            {
                errorApp.Run(async context =>
                {
                    var correlationId = Guid.NewGuid().ToString("N");
                    var exception = context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>();
                    Log.Error(exception?.Error, "Unhandled exception. CorrelationId={CorrelationId}", correlationId);
                    context.Response.StatusCode = 500;
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsJsonAsync(new { ErrorCode = "UNEXPECTED_ERROR", Message = "An unexpected error occurred", CorrelationId = correlationId });
                });
            });

            if (app.Configuration.GetValue<bool>("Security:EnforceHttps"))
            {
                if (!app.Environment.IsDevelopment())
                {
                    app.UseHsts();
                }
                app.UseHttpsRedirection();
            }

            app.UseCors("AllowSpecificOrigin");
            app.UseAuthorization();
            app.MapControllers();

            try
            {
                Log.Information("SmartCardWebAPI started successfully");
                app.Run();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "SmartCardWebAPI terminated unexpectedly");
            }
            finally
            {
                Log.CloseAndFlush();
            }
        }
    }
}
