/*
 * Builds the example site: MVC with views, files from the web root, the library's bundled static
 * assets, and jQuery served from node_modules under /lib/jquery.
 */
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
// 在任何环境下都从构建输出提供类库的静态资源 /pelvavio.js/...
builder.WebHost.UseStaticWebAssets();
builder.Services.AddControllersWithViews();

var app = builder.Build();
// The web root served here is the one the test fixture swaps for a temporary folder, so uploaded
// files can be fetched back.
app.UseStaticFiles();
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(app.Environment.ContentRootPath, "node_modules", "jquery", "dist")),
    RequestPath = "/lib/jquery"
});
app.MapDefaultControllerRoute();
app.Run();
