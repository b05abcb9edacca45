/*
 * Tests the upload endpoints over HTTP, and the Uploader class and size helper directly, checking
 * both the JSON answers and the files on disk. Test images are noisy PNGs made with ImageMagick
 * and posted in multipart forms. Saved images are measured to check compression, cropping,
 * proportional fitting and thumbnails. Other cases cover error messages, refused paths, size
 * limits, the Kindeditor file manager listing and Base64 saving.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ImageMagick;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using PELVAVIO.NetCore.Mvc.Extensions.Upload;
using Xunit;

namespace Tests
{
    [Collection("app")]
    public class UploadTests
    {
        private readonly AppFixture app;

        public UploadTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>
        /// Public and static because the browser test in ScriptTests uploads the same kind of
        /// image.
        /// </summary>
        public static byte[] Png(int width, int height)
        {
            // 噪点图片压缩不了, 大于请求正文的缓冲区
            using (var image = new MagickImage(MagickColors.SteelBlue, (uint)width, (uint)height))
            {
                image.AddNoise(NoiseType.Uniform);
                return image.ToByteArray(MagickFormat.Png);
            }
        }

        private static MultipartFormDataContent Form(params (string name, string type, byte[] data)[] files)
        {
            var form = new MultipartFormDataContent();
            foreach (var file in files)
            {
                var part = new ByteArrayContent(file.data);
                part.Headers.ContentType = new MediaTypeHeaderValue(file.type);
                // Every file goes under the same field name f with its own file name and content
                // type, so one request can carry several files.
                form.Add(part, "f", file.name);
            }
            return form;
        }

        private async Task<JsonElement> PostAsync(string url, HttpContent content)
        {
            var response = await app.Client.PostAsync(url, content);
            // The status code is not checked, because error cases also answer with a JSON body
            // that the tests read.
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        private string PathOf(string url)
        {
            // Upload URLs start with a slash, so simple concatenation gives a path inside the
            // temporary web root.
            return app.WebRoot + url;
        }

        private (uint, uint) SizeOf(string path)
        {
            var info = new MagickImageInfo(path);
            return (info.Width, info.Height);
        }

        [Fact]
        public async Task PostSavesCompressedCroppedImagesAndThumbnails()
        {
            // cut crops images to the compression size, thumb adds thumbnails, and root picks the
            // folder under the web root that the URLs must start with.
            var answer = await PostAsync("/Upload/Post?root=/UploadFiles/post/&cut=true&thumb=true",
                Form(("large.png", "image/png", Png(1200, 600)), ("small.png", "image/png", Png(400, 300))));
            Assert.Equal(0, answer.GetProperty("err").GetInt32());
            Assert.Equal(2, answer.GetProperty("totalCount").GetInt32());

            var large = answer.GetProperty("content")[0];
            Assert.Equal(0, large.GetProperty("err").GetInt32());
            Assert.StartsWith("/UploadFiles/post/", large.GetProperty("url").GetString());
            // With cropping, 1200 x 600 is first scaled by 0.8 to 960 x 480 to cover a 640 x 480
            // frame, then cut to 640 x 480. Its thumbnail is 300 x 300.
            Assert.Equal((640u, 480u), SizeOf(PathOf(large.GetProperty("url").GetString())));
            Assert.Equal((300u, 300u), SizeOf(PathOf(large.GetProperty("thumbUrl").GetString())));

            var small = answer.GetProperty("content")[1];
            Assert.Equal(0, small.GetProperty("err").GetInt32());
            // The 400 x 300 image already fits the compression size, so it keeps its size, and its
            // thumbUrl comes back empty.
            Assert.Equal((400u, 300u), SizeOf(PathOf(small.GetProperty("url").GetString())));
            Assert.Equal("", small.GetProperty("thumbUrl").GetString());

            // 不裁剪时按比例缩放到压缩尺寸以内
            var fitted = (await PostAsync("/Upload/Post?root=/UploadFiles/post/", Form(("large.png", "image/png", Png(1200, 600)))))
                .GetProperty("content")[0];
            // Without cut, 1200 x 600 is scaled by 640 / 1200 to 640 x 320.
            Assert.Equal((640u, 320u), SizeOf(PathOf(fitted.GetProperty("url").GetString())));
        }

        [Fact]
        public async Task PostAnswersErrors()
        {
            var notMultipart = await PostAsync("/Upload/Post", new StringContent("x"));
            // A non-multipart request fails as a whole, with err 1 at the top level.
            Assert.Equal(1, notMultipart.GetProperty("err").GetInt32());
            Assert.Equal("错误的请求", notMultipart.GetProperty("errMessage").GetString());

            // A multipart body with only a plain field has no file section, so nothing counts as
            // received.
            var fieldsOnly = new MultipartFormDataContent { { new StringContent("x"), "name" } };
            var noFile = await PostAsync("/Upload/Post", fieldsOnly);
            Assert.Equal(1, noFile.GetProperty("err").GetInt32());
            Assert.Equal("没有接收到任何数据", noFile.GetProperty("errMessage").GetString());

            var text = Encoding.UTF8.GetBytes("hello");
            // Per-file failures are reported in that file's entry in content, while the request
            // itself succeeds.
            var refused = (await PostAsync("/Upload/Post?ext=image", Form(("a.txt", "text/plain", text)))).GetProperty("content")[0];
            Assert.Equal(1, refused.GetProperty("err").GetInt32());
            Assert.Equal("文件格式不被支持", refused.GetProperty("errMessage").GetString());
            // The content type is application/pdf but the name ends in .html, and it is still
            // refused, so the file name is checked as well as the type.
            var misnamed = (await PostAsync("/Upload/Post?ext=pdf", Form(("report.html", "application/pdf", text)))).GetProperty("content")[0];
            Assert.Equal("文件格式不被支持", misnamed.GetProperty("errMessage").GetString());

            // maxSize is in megabytes: 1 MB plus one byte is refused. The target folder must then
            // hold no files, not even a partial one.
            var tooLarge = (await PostAsync("/Upload/Post?ext=all&maxSize=1&root=/UploadFiles/size/",
                Form(("big.bin", "application/octet-stream", new byte[1024 * 1024 + 1])))).GetProperty("content")[0];
            Assert.Equal(1, tooLarge.GetProperty("err").GetInt32());
            Assert.Equal("文件大小不能超过 1MB", tooLarge.GetProperty("errMessage").GetString());
            Assert.Empty(Directory.GetFiles(PathOf("/UploadFiles/size/"), "*", SearchOption.AllDirectories));

            // A root that climbs out of the web root with .. must be refused before any folder is
            // created next to the web root.
            var outside = (await PostAsync("/Upload/Post?ext=all&root=/../outside/", Form(("a.txt", "text/plain", text)))).GetProperty("content")[0];
            Assert.Equal(1, outside.GetProperty("err").GetInt32());
            Assert.Equal("无效路径", outside.GetProperty("errMessage").GetString());
            Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(app.WebRoot), "outside")));
        }

        [Fact]
        public async Task KindeditorPostSavesFittedImage()
        {
            // The Kindeditor endpoint fits 1000 x 900 proportionally, scaling it by 0.72 to 720 x
            // 648.
            var answer = await PostAsync("/Upload/KindeditorPost?dir=image", Form(("photo.png", "image/png", Png(1000, 900))));
            Assert.Equal(0, answer.GetProperty("error").GetInt32());
            var url = answer.GetProperty("url").GetString();
            Assert.StartsWith("/UploadFiles/Kindeditor/image/", url);
            Assert.Equal((720u, 648u), SizeOf(PathOf(url)));
        }

        [Fact]
        public async Task KindeditorFilesManagerListsUploads()
        {
            var urls = new List<string>();
            // Four uploads in a size order that is not sorted, so the listing sorted by size
            // proves that sorting happened.
            foreach (var size in new[] { 100, 400, 200, 300 })
            {
                var answer = await PostAsync("/Upload/KindeditorPost?dir=image", Form(("photo.png", "image/png", Png(size, size))));
                urls.Add(answer.GetProperty("url").GetString());
            }
            // Splitting /UploadFiles/Kindeditor/image/<folder>/<name> on slashes gives an empty
            // string, UploadFiles, Kindeditor, image and then the folder, so index 4 is the folder
            // all four uploads went into.
            var month = urls[0].Split('/')[4];

            async Task<JsonElement> ListAsync(string query)
            {
                var json = await app.Client.GetStringAsync("/Upload/KindeditorFilesManager?" + query);
                return JsonDocument.Parse(json).RootElement;
            }

            // Without a path the listing shows the image root, and the upload folder appears there
            // as a directory that holds files.
            var top = await ListAsync("dir=image");
            Assert.Equal("/UploadFiles/Kindeditor/image/", top.GetProperty("current_url").GetString());
            var folder = top.GetProperty("file_list").EnumerateArray().Single(f => f.GetProperty("filename").GetString() == month);
            Assert.True(folder.GetProperty("is_dir").GetBoolean());
            Assert.True(folder.GetProperty("has_file").GetBoolean());

            var listing = await ListAsync("dir=image&order=size&path=" + month + "/");
            var currentUrl = listing.GetProperty("current_url").GetString();
            var files = listing.GetProperty("file_list").EnumerateArray().ToList();
            Assert.All(files, f => Assert.True(f.GetProperty("is_photo").GetBoolean()));
            // A subset check only: other tests sharing the fixture can also upload into the same
            // folder.
            Assert.Subset(files.Select(f => currentUrl + f.GetProperty("filename").GetString()).ToHashSet(), urls.ToHashSet());
            var sizes = files.Select(f => long.Parse(f.GetProperty("filesize").GetString())).ToList();
            // order=size must list the files by size, smallest first.
            Assert.Equal(sizes.OrderBy(size => size), sizes);

            Assert.Equal("目录名无效", (await ListAsync("dir=other")).GetProperty("message").GetString());
            // A path containing .. is refused, and so is a folder name without its trailing slash.
            Assert.Equal("无效路径", (await ListAsync("dir=image&path=../")).GetProperty("message").GetString());
            Assert.Equal("无效路径", (await ListAsync("dir=image&path=" + month)).GetProperty("message").GetString());
            // A well-formed path to a folder that does not exist gets its own message.
            Assert.Equal("目录不存在", (await ListAsync("dir=image&path=missing/")).GetProperty("message").GetString());
        }

        private static IFormFile FormFile(string name, string type, byte[] data)
        {
            // Headers is set before ContentType because FormFile stores the content type in its
            // header dictionary.
            return new FormFile(new MemoryStream(data), 0, data.Length, "f", name)
            {
                Headers = new HeaderDictionary(),
                ContentType = type
            };
        }

        [Fact]
        public async Task UploaderSavesFormFiles()
        {
            // These calls skip the controller and its web root, so they write into a private
            // temporary folder that finally deletes.
            var root = Directory.CreateTempSubdirectory().FullName;
            try
            {
                // With compression and thumbnails on, 1000 x 800 is fitted to 600 x 480 (a factor
                // of 0.6) and the thumbnail is 300 x 240, both keeping the 5:4 ratio.
                var image = await new Uploader(FormFile("photo.png", "image/png", Png(1000, 800)))
                    .SaveAsync(new UploaderOptions { rootPath = root, enabledCompression = true, enabledThumb = true });
                Assert.Equal(0, image.Err);
                Assert.Equal((600u, 480u), SizeOf(root + image.Url));
                Assert.Equal((300u, 240u), SizeOf(root + image.ThumbUrl));

                var text = await new Uploader(FormFile("a.txt", "text/plain", Encoding.UTF8.GetBytes("hello")))
                    .SaveAsync(new UploaderOptions(UploaderOptions.ExtMode.all) { rootPath = root });
                Assert.Equal(0, text.Err);
                Assert.Equal("hello", File.ReadAllText(root + text.Url));

                // The check on the name against the allowed type also applies when Uploader is
                // used directly.
                var misnamed = await new Uploader(FormFile("report.html", "application/pdf", Encoding.UTF8.GetBytes("hello")))
                    .SaveAsync(new UploaderOptions(UploaderOptions.ExtMode.pdf) { rootPath = root });
                Assert.Equal("文件格式不被支持", misnamed.ErrMessage);

                // 保留原文件名时只取其文件名部分; 物理根路径为空时地址即完整路径
                var section = new MultipartSection
                {
                    Headers = new Dictionary<string, StringValues>
                    {
                        ["Content-Disposition"] = "form-data; name=\"f\"; filename=\"docs/readme.txt\"",
                        ["Content-Type"] = "text/plain"
                    },
                    Body = new MemoryStream(Encoding.UTF8.GetBytes("hello"))
                };
                // The same file is fed in once as an IFormFile and once as a raw multipart
                // section, and both must give the same result.
                foreach (var uploader in new[] { new Uploader(FormFile("docs/readme.txt", "text/plain", Encoding.UTF8.GetBytes("hello"))), new Uploader(section) })
                {
                    var named = await uploader.SaveAsync(new UploaderOptions(UploaderOptions.ExtMode.all)
                    {
                        rootPath = "",
                        dirPath = root + "/",
                        fileNameMode = UploaderOptions.FileNameMode.None
                    });
                    Assert.Equal(0, named.Err);
                    Assert.EndsWith("/readme.txt", named.Url);
                    Assert.Equal("hello", File.ReadAllText(named.Url));
                }
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void SaveBase64ToFileWritesImage()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
            // The Base64 round trip must give back an image with the original 123 x 45 size.
            Uploader.SaveBase64ToFile(System.Convert.ToBase64String(Png(123, 45)), path);
            Assert.Equal((123u, 45u), SizeOf(path));
            File.Delete(path);
        }

        [Fact]
        public void ScaleSizeBeforeCropCoversTheCanvas()
        {
            // To cover a 640 x 480 frame the larger ratio is used. 1200 x 600 gets 480 / 600 =
            // 0.8, giving 960 x 480. 600 x 1200 gets 640 / 600, giving 640 x 1280.
            Assert.Equal("960 x 480", new USize(1200, 600).GetScaleSizeBeforeCrop(new USize(640, 480)).ToString());
            Assert.Equal("640 x 1280", new USize(600, 1200).GetScaleSizeBeforeCrop(new USize(640, 480)).ToString());
        }
    }
}
