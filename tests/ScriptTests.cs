/*
 * Checks how the library's script tag helpers deliver their JavaScript, and that the scripts work
 * in a real browser. Scripts linked from the rendered pages, and scripts inlined as data URIs,
 * must match the files in the library's wwwroot byte for byte. Playwright drives the system
 * Chromium against the shared site: it picks a file for the uploader and clicks a pager link, then
 * checks the JSON answer, the file on disk and the page address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Playwright;
using PELVAVIO.NetCore.Mvc.Extensions.MvcPager;
using PELVAVIO.NetCore.Mvc.Extensions.Upload;
using Xunit;

namespace Tests
{
    [Collection("app")]
    public class ScriptTests
    {
        private readonly AppFixture app;

        public ScriptTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>
        /// CallerFilePath is filled in with this source file's path when the code is compiled, so
        /// the scripts are read from the source tree next to it and not from the test's working
        /// directory.
        /// </summary>
        private static string Script(string name, [CallerFilePath] string here = "")
        {
            return File.ReadAllText(Path.Combine(Path.GetDirectoryName(here), "..", "src", "wwwroot", "pelvavio.js", name));
        }

        /// <summary>
        /// Runs a tag helper on an empty script element and returns the script text decoded from
        /// its src. The src must be a Base64 data URI.
        /// </summary>
        private static string InlineScript(TagHelper helper)
        {
            var context = new TagHelperContext(new TagHelperAttributeList(), new Dictionary<object, object>(), "id");
            var output = new TagHelperOutput("script", new TagHelperAttributeList(),
                (useCachedResult, encoder) => Task.FromResult<TagHelperContent>(new DefaultTagHelperContent()));
            helper.Process(context, output);
            var src = output.Attributes["src"].Value.ToString();
            Assert.StartsWith("data:application/javascript;base64,", src);
            // Everything after the first comma is the Base64 payload, decoded as UTF-8.
            return Encoding.UTF8.GetString(Convert.FromBase64String(src.Substring(src.IndexOf(',') + 1)));
        }

        [Fact]
        public async Task ScriptTagHelpersLinkOrInlineTheScripts()
        {
            // Both pages are joined so that a single list gives the order: uploader script on the
            // home page, then the pager script on the paged view, each linked once.
            var pages = await app.Client.GetStringAsync("/") + await app.Client.GetStringAsync("/Home/Paged");
            var sources = Regex.Matches(pages, "<script src=\"(/pelvavio\\.js/[^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(new[] { "/pelvavio.js/jquery.uploader.min.js", "/pelvavio.js/MvcPager.min.js" }, sources);
            foreach (var src in sources)
            {
                // The file served under /pelvavio.js must equal the file of the same name on disk.
                Assert.Equal(Script(Path.GetFileName(src)), await app.Client.GetStringAsync(src));
            }

            // With static files turned off the helpers inline the script. ScriptDebug picks the
            // unminified uploader file, and the default picks the .min file.
            Assert.Equal(Script("jquery.uploader.js"), InlineScript(new UploaderScriptTagHelper { UseStaticFiles = false, ScriptDebug = true }));
            Assert.Equal(Script("jquery.uploader.min.js"), InlineScript(new UploaderScriptTagHelper { UseStaticFiles = false }));
            Assert.Equal(Script("MvcPager.min.js"), InlineScript(new MvcPagerScriptTagHelper { UseStaticFiles = false }));
        }

        private async Task InBrowserAsync(Func<IPage, Task> test)
        {
            using (var playwright = await Playwright.CreateAsync())
            {
                // Launches the system Chromium at a fixed path. The flags turn off the sandbox,
                // the GPU, background networking, component updates, sync and the first-run
                // screens.
                await using (var browser = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
                {
                    ExecutablePath = "/usr/bin/chromium",
                    Args = new[] { "--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run" }
                }))
                {
                    // The browser and Playwright are disposed after the test, even when the test
                    // throws.
                    await test(await browser.NewPageAsync());
                }
            }
        }

        [Fact]
        public async Task ChoosingAFileUploadsIt()
        {
            await InBrowserAsync(async page =>
            {
                // Adding an empty string turns the base Uri into the string GotoAsync expects.
                await page.GotoAsync(app.Client.BaseAddress + "");
                // Setting files on the hidden input is what starts the uploader script's upload,
                // so no form is submitted by hand.
                await page.SetInputFilesAsync("#image-uploader input[type=file]",
                    new FilePayload { Name = "photo.png", MimeType = "image/png", Buffer = UploadTests.Png(800, 600) });
                var results = page.Locator("#results");
                // The upload runs in the background, so the test waits until the JSON answer,
                // which holds a url key, appears in #results before parsing it.
                await Assertions.Expect(results).ToContainTextAsync("\"url\"");

                var answer = JsonDocument.Parse(await results.TextContentAsync()).RootElement;
                Assert.Equal(0, answer.GetProperty("err").GetInt32());
                var url = answer.GetProperty("content")[0].GetProperty("url").GetString();
                Assert.StartsWith("/UploadFiles/", url);
                // The returned URL is relative to the web root, so joining the two finds the saved
                // file on disk.
                Assert.True(File.Exists(app.WebRoot + url));
            });
        }

        [Fact]
        public async Task PagerLinkLoadsPageInPlace()
        {
            await InBrowserAsync(async page =>
            {
                var address = app.Client.BaseAddress + "Home/Paged";
                await page.GotoAsync(address);
                // The click must fill the pager area with page 2 in place. The unchanged address
                // checked next shows that the browser did not navigate.
                await page.ClickAsync("text=下一页");
                await Assertions.Expect(page.Locator("[data-role=pager] td").First).ToHaveTextAsync("南京");
                Assert.Equal(address, page.Url);
            });
        }
    }
}
