using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using AlvaVio.Main.Ai.Authentication;
using AlvaVio.Shared.Ai.Telemetry;

namespace AlvaVio.Main.Ai;

internal class Program
{
    static async Task Main(string[] args)
    {
        // The first argument is the listen address; without it this throws
        // IndexOutOfRangeException before the key check runs.
        var url = args[0];

        string? apiKey;

        //
        // API key is passed as the second parameter
        //
        if (args.Length > 1)
        {
            apiKey = args[1];
        }
        else
        {
            throw new ArgumentException("API key must be provided as the second argument.");
        }

        // The url is also passed as the builder's command-line args, and UseUrls below sets the
        // listen address explicitly.
        var builder = WebApplication.CreateBuilder(new[] { url });
        builder.WebHost.UseUrls(url);

        // Register ApiKey from configuration
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ApiKey"] = apiKey
        });

        // Add controllers for API endpoints
        builder.Services.AddControllers().AddJsonOptions(options =>
        {
            // Enums are read and written as their names rather than numbers in controller JSON.
            options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });

        var app = builder.Build();

        // Register the shutdown callback - this will close the telemetry tool when the server stops
        app.Lifetime.ApplicationStopping.Register(ReactiveTool.Close);

        // Register the API key middleware
        app.UseMiddleware<ApiKeyAuthenticationMiddleware>();

        // Map controllers
        app.MapControllers();

        Console.WriteLine($"Started server on {url}");

        // ReactiveTool.Close is registered for ApplicationStopping and called again here, so it
        // may run twice on a normal shutdown.
        try
        {

            await app.RunAsync();
        }
        finally
        {
            // Ensure the telemetry tool is closed if the server stops unexpectedly
            ReactiveTool.Close();
        }
    }
}
