/*
 * Builds and runs the card sender's web host: the whole configuration binds to ConfigurationModel
 * and controllers use Newtonsoft JSON, with no logger or API versioning set, unlike the action
 * host.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using sendActionablemessages.Model;

namespace sendActionablemessages
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.Configure<ConfigurationModel>(builder.Configuration);
            builder.Services.AddControllers().AddNewtonsoftJson();

            var app = builder.Build();
            app.MapControllers();
            app.Run();
        }
    }
}
