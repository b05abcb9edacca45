/*
 * Shared xUnit fixture that runs the example site on a real Kestrel listener at a free loopback
 * port, so both HttpClient and a browser can reach it. Its web root is a new temporary folder that
 * uploads write into, and the folder is deleted on disposal. The collection definition lets every
 * class in the app collection share one instance.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 示例站点, 由 Kestrel 在 127.0.0.1 上提供服务; 上传文件保存在临时网站根目录下
    /// </summary>
    public class AppFixture : WebApplicationFactory<Program>
    {
        public string WebRoot { get; } = Directory.CreateTempSubdirectory("example-wwwroot-").FullName;

        public HttpClient Client { get; }

        public AppFixture()
        {
            // Port 0 lets the operating system choose a free port. The listener must be set before
            // StartServer.
            UseKestrel(options => options.Listen(IPAddress.Loopback, 0));
            StartServer();
            Client = CreateClient();
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseWebRoot(WebRoot);
        }

        protected override void Dispose(bool disposing)
        {
            // The server is disposed before the folder is removed, so nothing is still writing
            // into it.
            base.Dispose(disposing);
            if (Directory.Exists(WebRoot))
            {
                Directory.Delete(WebRoot, true);
            }
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
