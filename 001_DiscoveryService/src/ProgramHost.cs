using DiscoveryService.Extensions;

namespace DiscoveryService
{
    public partial class Program
    {
        /// <summary>
        /// The web host: services and Kestrel from ServiceExtension, settings from appsettings.json
        /// beside the executable; Build adds the controller pipeline and Swagger.
        /// </summary>
        public static AppHostBuilder CreateHostBuilder(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory, ApplicationName = typeof(Program).Assembly.GetName().Name });
            return new AppHostBuilder(builder.ConfigureServices().ConfigureHttps());
        }

        public class AppHostBuilder
        {
            private readonly WebApplicationBuilder _builder;

            internal AppHostBuilder(WebApplicationBuilder builder)
            {
                _builder = builder;
            }

            public WebApplication Build()
            {
                var app = _builder.Build();
                app.UseSwagger();
                app.UseSwaggerUI();
                app.MapControllers();
                return app;
            }
        }
    }
}
