using DiscoveryService.Extensions;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

namespace DiscoveryService
{
    public partial class Program
    {
        /// <summary>
        /// The web host: services and Kestrel from ServiceExtension, settings from appsettings.json
        /// beside the executable; Build adds the controller pipeline, Swagger and the uploaded OS
        /// images (.wim only) under /osimages, where validate_os_image's ImageURL points.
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
                app.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = new PhysicalFileProvider(Shared.OSIMAGEPATH),
                    RequestPath = "/osimages",
                    ContentTypeProvider = new FileExtensionContentTypeProvider(new Dictionary<string, string> { [".wim"] = "application/octet-stream" }),
                });
                app.MapControllers();
                return app;
            }
        }
    }
}
