/*
 * Fetches pages from the shared test site and checks their HTML as text. On the home page it
 * checks the markup of both uploader labels. On the paged view it checks the column title taken
 * from the Display attribute, the page counter, the cities on page 2 and the links to the
 * neighbouring pages.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    [Collection("app")]
    public class PageTests
    {
        private readonly AppFixture app;

        public PageTests(AppFixture app)
        {
            this.app = app;
        }

        private async Task<string> GetAsync(string url)
        {
            // Razor encodes non-ASCII characters, so decoding the entities first lets the asserts
            // use the literal Chinese text and the ellipsis.
            return WebUtility.HtmlDecode(await app.Client.GetStringAsync(url));
        }

        [Fact]
        public async Task UploaderRendersLabelWithHiddenFileInput()
        {
            var html = await GetAsync("/");

            // The lazy .*? stops at the first closing label, so each match holds exactly one
            // uploader together with its hidden file input.
            var image = Regex.Match(html, "<label id=\"image-uploader\"[^>]*>.*?</label>").Value;
            Assert.Contains("data-role=\"uploader\"", image);
            Assert.Contains("class=\"btn btn-primary btn-sm\"", image);
            Assert.Contains("data-uploader-action=\"/Upload/Post\"", image);
            Assert.Contains("data-uploader-multiple=\"true\"", image);
            Assert.Contains("data-uploader-ext=\"image\"", image);
            Assert.Contains("data-uploader-accept=\"image/*\"", image);
            // The input name ends in four changing digits, so a regex is used here. The star in
            // the accept value is escaped because it is a regex character.
            Assert.Matches("选择图片<input accept=\"image/\\*\" data-role=\"uploader-fileinput\" multiple=\"multiple\" name=\"uploader_\\d{4}\" style=\"display:none;\" type=\"file\" /></label>", image);

            // The second uploader renders an empty class, allows a single file and uses ext none,
            // and its input has no accept or multiple attribute.
            var any = Regex.Match(html, "<label id=\"file-uploader\"[^>]*>.*?</label>").Value;
            Assert.Contains("class=\"\"", any);
            Assert.Contains("data-uploader-multiple=\"false\"", any);
            Assert.Contains("data-uploader-ext=\"none\"", any);
            Assert.Matches("浏览…<input data-role=\"uploader-fileinput\" name=\"uploader_\\d{4}\" style=\"display:none;\" type=\"file\" /></label>", any);
        }

        [Fact]
        public async Task PagedListShowsDisplayNameAndRequestedPage()
        {
            var first = await GetAsync("/Home/Paged");
            Assert.Contains("<th>城市名称</th>", first);
            Assert.Contains("<td>北京</td>", first);
            // Twelve cities at five per page give 3 pages, and with no page parameter the first
            // page is shown.
            Assert.Contains("<span>1 / 3</span>", first);

            var second = await GetAsync("/Home/Paged?page=2");
            // Page 2 must list exactly these five cells in order, which proves the first five
            // cities are skipped and no more than five are shown.
            Assert.Equal(new[] { "南京", "成都", "重庆", "武汉", "西安" },
                Regex.Matches(second, "<td>(.*?)</td>").Select(m => m.Groups[1].Value));
            // Page 2 has neighbours on both sides, so both the previous and the next link are
            // expected.
            Assert.Contains("<a href=\"/Home/Paged?page=1\">上一页</a>", second);
            Assert.Contains("<a href=\"/Home/Paged?page=3\">下一页</a>", second);
        }
    }
}
