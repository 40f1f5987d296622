/*
 * Builds and runs the web host that takes card actions. Serilog writes to the console and becomes
 * the host's logger. The whole configuration binds to ConfigurationModel, and controllers read and
 * write JSON through Newtonsoft. A request that names no API version is served as version 1.0.
 */
using ActionableTest.Modals;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace ActionableTest
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

            var builder = WebApplication.CreateBuilder(args);
            builder.Host.UseSerilog();
            builder.Services.Configure<ConfigurationModel>(builder.Configuration);
            builder.Services.AddControllers().AddNewtonsoftJson();
            builder.Services.AddApiVersioning(options =>
            {
                options.DefaultApiVersion = new ApiVersion(1, 0);
                options.AssumeDefaultVersionWhenUnspecified = true;
            });

            var app = builder.Build();
            app.MapControllers();
            app.Run();
        }
    }
}
