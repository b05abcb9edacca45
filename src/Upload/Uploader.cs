/*
 * Saves one uploaded file, given either as an IFormFile or as a streamed MultipartSection, under a
 * web-root folder chosen by UploaderOptions, and reports the outcome as an UploadResult. The
 * constructor fixes which source is used, and SaveAsync dispatches on it. Each save path first
 * stores the options in Opts, which every validation and naming helper reads, so those helpers
 * work only once a save has started. Non-image content is copied to disk unchanged. Image content
 * is decoded with ImageMagick, optionally shrunk or cropped, written, and optionally saved again
 * as a thumbnail. Failures during a save become an error message in the result rather than an
 * exception.
 */
using System;
using System.Linq;
using System.IO;
using ImageMagick;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.FileProviders;

namespace PELVAVIO.NetCore.Mvc.Extensions.Upload
{
    /// <summary>
    /// 上传器类
    /// </summary>
    public class Uploader
    {
        /// <summary>
        /// 文件上传方式
        /// </summary>
        private readonly Engine engine;

        /// <summary>
        /// Assigned at the start of each save call and null until then. Every helper below
        /// dereferences it.
        /// </summary>
        private UploaderOptions Opts;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="file"></param>
        public Uploader(IFormFile file)
        {
            File = file;
            // On this path the multipart fields stay null and only File is read.
            section = null;
            sectionContentDisposition = null;
            engine = Engine.IFormFile;
        }

        private readonly IFormFile File;
        private MultipartSection section;
        private ContentDispositionHeaderValue sectionContentDisposition;

        /// <summary>
        /// 获取文件保存目录名
        /// </summary>
        /// <returns></returns>
        private string GetFileFolderName()
        {
            // For a FolderNameMode outside these two cases the subfolder stays empty, and files go
            // straight into dirPath.
            string folder = "";
            switch (Opts.folderNameMode)
            {
                case UploaderOptions.FolderNameMode.DateString:
                    folder = DateTime.Now.ToString("yyyy-MM");
                    break;
                case UploaderOptions.FolderNameMode.ExtModeString:
                    folder = Opts.extMode.ToString();
                    break;
            }
            // basePath is the root with exactly one trailing slash, or the file-system root when
            // rootPath is empty. The prefix check below keeps the resolved folder inside it.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(Opts.rootPath)
                ? "/"
                : Opts.rootPath.TrimEnd('/', '\\') + "/");
            // The pieces are joined without separators, so dirPath is expected to begin and end
            // with a slash. Example: rootPath "/srv/www", dirPath "/UploadFiles/" and folder
            // "image" resolve to "/srv/www/UploadFiles/image/". A dirPath such as "/../x/"
            // resolves outside basePath and throws, and the save methods turn that exception into
            // ErrMessage.
            string fullPath = Path.GetFullPath(Opts.rootPath + Opts.dirPath + folder + "/");
            if (!fullPath.StartsWith(basePath, StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("无效路径");
            }
            return fullPath;
        }

        /// <summary>
        /// 获取缩略图的文件名
        /// </summary>
        /// <param name="fileNamePath"></param>
        /// <returns></returns>
        private string GetThumbFileName(string fileNamePath)
        {
            // The suffix goes between the name and its extension: "/srv/www/UploadFiles/a/x.png"
            // with "_thumb" gives "x_thumb.png". Callers prefix the folder again.
            return Path.GetFileNameWithoutExtension(fileNamePath) + Opts.thumbSuffix + Path.GetExtension(fileNamePath);
        }

        /// <summary>
        /// 保存文件
        /// </summary>
        /// <param name="opts"></param>
        /// <param name="provider">1=ImageMagick</param>
        /// <returns></returns>
        public async Task<UploadResult> SaveAsync(UploaderOptions opts, Int16 provider = 1)
        {
            // engine is set by whichever constructor ran, so the null return is reached only for
            // an Engine value neither constructor assigns. provider is passed through unchanged,
            // and the save paths process images only when it equals 1.
            switch (engine)
            {
                case Engine.IFormFile:
                    return await IFormFileSaveAsync(opts, provider);
                case Engine.MultipartSection:
                    return await MultipartSectionSaveAsync(opts, provider);
            }
            return null;
        }

        /// <summary>
        /// 验证文件格式是否合法
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private bool VerifyFileExt(IFormFile file)
        {
            //文件以客户端文件名的扩展名保存, 扩展名也须属于允许的类型
            if (!VerifyFileNameExt(GetFileName(file)))
            {
                return false;
            }

            if (Opts.exts.Contains(file.ContentType))
            {
                return true;
            }

            foreach (var ext in Opts.exts)
            {
                if (new Regex(ext).IsMatch(file.ContentType))
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// 验证文件名的扩展名是否属于允许的类型
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private bool VerifyFileNameExt(string fileName)
        {
            // Passes if the lowercased extension with a leading "*" is listed, such as "*.rar". It
            // also passes if the extension maps to a known content type that equals or matches an
            // entry: "photo.PNG" maps to "image/png" and passes under the image list. An extension
            // that is unknown and has no "*" entry fails.
            return Opts.exts.Contains("*" + Path.GetExtension(fileName).ToLower())
                || (new FileExtensionContentTypeProvider().TryGetContentType(fileName, out string extType)
                    && Opts.exts.Any(ext => ext == extType || new Regex(ext).IsMatch(extType)));
        }

        /// <summary>
        /// 验证文件大小是否合法
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private bool VerifyFileSize(IFormFile file)
        {
            // maxSize is in megabytes and the limit is inclusive. The default of 3 allows up to
            // 3,145,728 bytes.
            return file.Length <= Opts.maxSize * 1024 * 1024;
        }

        /// <summary>
        /// 获取保存到硬盘的文件名
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private string GetFileName(IFormFile file)
        {
            // Extensions shorter than three characters, counting the dot, become ".jpg". So "a.c"
            // and "a" both get ".jpg", while ".js" is kept.
            var fileExt = Path.GetExtension(file.FileName);
            var filename = Path.GetFileName(file.FileName);
            if (string.IsNullOrEmpty(fileExt) || fileExt.Length < 3)
            {
                fileExt = ".jpg";
            }
            // In FileNameMode.None the client name is kept, stripped of any directory part and
            // with its own extension, so the ".jpg" substitution affects only generated names.
            // With None, a later upload of the same name replaces the earlier file, because
            // File.Create and Write overwrite.
            switch (Opts.fileNameMode)
            {
                case UploaderOptions.FileNameMode.DateTime:
                    filename = DateTime.Now.ToString("yyyyMMddHHmmssfff") + fileExt;
                    break;
                case UploaderOptions.FileNameMode.GUID:
                    filename = Guid.NewGuid().ToString() + fileExt;
                    break;
            }
            return filename;
        }

        /// <summary>
        /// 使用IFormFile上传文件
        /// </summary>
        /// <param name="opts"></param>
        /// <param name="provider"></param>
        /// <returns></returns>
        private async Task<UploadResult> IFormFileSaveAsync(
            UploaderOptions opts, Int16 provider = 1)
        {
            Opts = opts;

            // Err starts at 1 and is cleared only after a file has been written, so every early
            // return reports failure.
            var result = new UploadResult
            {
                Err = 1,
                ErrMessage = "",
                Url = "",
                ThumbUrl = ""
            };
            try
            {
                // ExtMode.all skips the type checks entirely. Every other mode must pass both the
                // file-name and content-type tests.
                if (Opts.extMode != UploaderOptions.ExtMode.all && !VerifyFileExt(File))
                {
                    result.ErrMessage = "文件格式不被支持";
                    return result;
                }
                if (!VerifyFileSize(File))
                {
                    result.ErrMessage = $"文件大小不能超过 {Opts.maxSize}MB";
                    return result;
                }
                // This can throw for a path outside the root, and the catch below reports it. The
                // folder is created on demand, including any missing parent folders.
                string folder = GetFileFolderName();
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                // The folder always ends with "/", so the generated name is appended directly.
                string filePath = folder + GetFileName(File);

                // The pattern is a regular expression, not a wildcard. Content types it matches
                // are decoded as images, and all others are copied byte for byte.
                if (!new Regex("image/*").IsMatch(File.ContentType))
                {
                    using (var fs = System.IO.File.Create(filePath))
                    {
                        await File.CopyToAsync(fs);
                        result.Err = 0;
                        // Url is the physical path with rootPath removed and backslashes turned
                        // into slashes. For example, rootPath "/srv/www" and
                        // "/srv/www/UploadFiles/a/x.pdf" give "/UploadFiles/a/x.pdf". With no
                        // rootPath, the full physical path is returned.
                        result.Url = (string.IsNullOrEmpty(Opts.rootPath) ? filePath : filePath.Replace(Opts.rootPath, ""))
                            .Replace("\\", "/");
                    }
                    return result;
                }

                // For image content with any other provider value, nothing is written and the
                // result keeps Err = 1 with an empty message.
                if (provider == 1)
                {
                    using (var image = new MagickImage(File.OpenReadStream()))
                    {
                        // Compression runs only when the image is larger than the target in both
                        // dimensions. Resize keeps the aspect ratio and fits the image inside the
                        // box, so 1280x720 into 640x480 becomes 640x360.
                        if (Opts.enabledCompression && Opts.compressionSize.Width < image.Width && Opts.compressionSize.Height < image.Height)
                        {
                            image.Resize((uint)Opts.compressionSize.Width, (uint)Opts.compressionSize.Height);
                        }

                        image.Write(filePath);

                        result.Err = 0;
                        result.Url = (string.IsNullOrEmpty(Opts.rootPath) ? filePath : filePath.Replace(Opts.rootPath, ""))
                            .Replace("\\", "/");

                        //缩略图需另存
                        if (Opts.enabledThumb && Opts.thumbSize.Width < image.Width && Opts.thumbSize.Height < image.Height)
                        {
                            image.Resize((uint)Opts.thumbSize.Width, (uint)Opts.thumbSize.Height);
                            var thumbFileName = folder + GetThumbFileName(filePath);
                            image.Write(thumbFileName);

                            result.ThumbUrl = (string.IsNullOrEmpty(Opts.rootPath) ? thumbFileName : thumbFileName.Replace(Opts.rootPath, ""))
                                .Replace("\\", "/");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception becomes a failed result, including a decode failure, a rejected
                // path or a write error. Files already written before the failure stay on disk.
                result.Err = 1;
                result.ErrMessage = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="section"></param>
        public Uploader(MultipartSection section)
        {
            this.section = section;
            // TryParse leaves sectionContentDisposition null when the header does not parse, and
            // GetFileName then throws inside the save's catch. PostAsync hands over only sections
            // whose disposition parsed.
            ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out sectionContentDisposition);
            engine = Engine.MultipartSection;
        }

        /// <summary>
        /// 验证文件格式是否合法
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        private bool VerifyFileExt(MultipartSection section)
        {
            //文件以客户端文件名的扩展名保存, 扩展名也须属于允许的类型
            if (!VerifyFileNameExt(GetFileName(section)))
            {
                return false;
            }

            // This follows the same two-step rule as the IFormFile overload, applied to the
            // section's own Content-Type header.
            if (Opts.exts.Contains(section.ContentType))
            {
                return true;
            }

            foreach (var ext in Opts.exts)
            {
                if (new Regex(ext).IsMatch(section.ContentType))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 验证文件大小是否合法
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        private bool VerifyFileSize(MultipartSection section)
        {
            // The save path calls this only after the body has been copied to disk or memory.
            return section.Body.Length <= Opts.maxSize * 1024 * 1024;
        }

        /// <summary>
        /// 获取系统中的文件名
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        private string GetFileName(MultipartSection section)
        {
            // Quotes are stripped from the header's filename before the file part is taken, so a
            // value of "dir/x.png" in quotes yields "x.png".
            string originalFileName = Path.GetFileName(sectionContentDisposition.FileName.Replace("\"", ""));
            string ext = Path.GetExtension(originalFileName);
            if (string.IsNullOrEmpty(ext) || ext.Length < 3)
            {
                ext = ".jpg";
            }
            switch (Opts.fileNameMode)
            {
                case UploaderOptions.FileNameMode.DateTime:
                    originalFileName = DateTime.Now.ToString("yyyyMMddHHmmssfff") + ext;
                    break;
                case UploaderOptions.FileNameMode.GUID:
                    originalFileName = Guid.NewGuid().ToString() + ext;
                    break;
            }
            return originalFileName;
        }

        /// <summary>
        /// 使用MultipartSection上传文件
        /// </summary>
        /// <param name="opts"></param>
        /// <param name="provider"></param>
        /// <returns></returns>
        private async Task<UploadResult> MultipartSectionSaveAsync(UploaderOptions opts,
            Int16 provider = 1)
        {
            Opts = opts;

            // Captures the text between filename=" and the next quote, lazily. A header without
            // that form yields an empty OriginalName. This is the client's name, and it is
            // reported even when the stored name is generated.
            var regex = new Regex(@"(?<=(filename=""))[.\s\S]*?(?=(""))", RegexOptions.Multiline | RegexOptions.Singleline);
            var matchResult = regex.Match(section.ContentDisposition);
            var originalFileName = matchResult.Value;

            var result = new UploadResult
            {
                Err = 1,
                ErrMessage = "",
                Url = "",
                ThumbUrl = "",
                OriginalName = originalFileName
            };
            try
            {
                // No size check happens before writing on this path. Size is tested after the body
                // has been read, in each branch below.
                if (opts.extMode != UploaderOptions.ExtMode.all)
                {
                    if (!VerifyFileExt(section))
                    {
                        result.ErrMessage = "文件格式不被支持";
                        return result;
                    }
                }
                
                string folder = GetFileFolderName();
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                string filePath = folder + GetFileName(section);

                if (!new Regex("image/*").IsMatch(section.ContentType))
                {
                    using (var fs = System.IO.File.Create(filePath))
                    {
                        await section.Body.CopyToAsync(fs);

                        // The whole section is written before its size is tested. An oversize file
                        // is closed first so that it can be deleted, then removed.
                        if (!VerifyFileSize(section))
                        {
                            fs.Close();
                            System.IO.File.Delete(filePath);
                            result.ErrMessage = $"文件大小不能超过 {Opts.maxSize}MB";
                            return result;
                        }

                        result.Err = 0;
                        result.Url = (string.IsNullOrEmpty(Opts.rootPath) ? filePath : filePath.Replace(Opts.rootPath, ""))
                            .Replace("\\", "/");
                    }
                    return result;
                }

                if (provider == 1)
                {
                    //请求正文不允许同步读取, 先异步读入内存
                    var body = new MemoryStream();
                    await section.Body.CopyToAsync(body);
                    // The size test follows decoding, so an oversize image is read and decoded but
                    // returns before anything is written.
                    using (var image = new MagickImage(body.ToArray()))
                    {
                        if (!VerifyFileSize(section))
                        {
                            result.ErrMessage = $"文件大小不能超过 {Opts.maxSize}MB";
                            return result;
                        }
                        if (Opts.enabledCompression && Opts.compressionSize.Width < image.Width && Opts.compressionSize.Height < image.Height)
                        {
                            // With cutting on, the image is scaled to cover the target box and
                            // then cropped around its centre to exactly that size. Example:
                            // 1000x500 into 640x480 scales to 960x480 through
                            // GetScaleSizeBeforeCrop, then the crop removes 160 pixels from each
                            // side.
                            if (Opts.enabledCut)
                            {
                                USize scaleSize = new USize((int)image.Width, (int)image.Height).GetScaleSizeBeforeCrop(Opts.compressionSize);
                                image.Resize((uint)scaleSize.Width, (uint)scaleSize.Height);
                                image.Crop((uint)Opts.compressionSize.Width, (uint)Opts.compressionSize.Height, Gravity.Center);
                                //重置画布偏移, 否则缩略图的裁剪会落在旧画布上, 尺寸小于 thumbSize
                                image.ResetPage();
                            }
                            else
                            {
                                // Without cutting, Resize fits the image inside the box and keeps
                                // its aspect ratio, so one side may end up smaller than the
                                // target.
                                image.Resize((uint)Opts.compressionSize.Width, (uint)Opts.compressionSize.Height);
                            }
                        }                        

                        image.Write(filePath);

                        result.Err = 0;
                        result.Url = (string.IsNullOrEmpty(Opts.rootPath) ? filePath : filePath.Replace(Opts.rootPath, ""))
                            .Replace("\\", "/");

                        //缩略图需另存
                        if (Opts.enabledThumb && Opts.thumbSize.Width < image.Width && Opts.thumbSize.Height < image.Height)
                        {
                            // The thumbnail is taken from the compressed or cropped image. When
                            // cutting is on, it uses the same cover-then-centre-crop step, sized
                            // to thumbSize.
                            if (Opts.enabledCut)
                            {
                                USize scaleSize = new USize((int)image.Width, (int)image.Height).GetScaleSizeBeforeCrop(Opts.thumbSize);
                                image.Resize((uint)scaleSize.Width, (uint)scaleSize.Height);
                                image.Crop((uint)Opts.thumbSize.Width, (uint)Opts.thumbSize.Height, Gravity.Center);
                            }
                            else
                            {
                                image.Resize((uint)Opts.thumbSize.Width, (uint)Opts.thumbSize.Height);
                            }

                            // The thumbnail goes into the same folder as the main file, named with
                            // thumbSuffix.
                            var thumbFileName = folder + GetThumbFileName(filePath);
                            image.Write(thumbFileName);

                            result.ThumbUrl = (string.IsNullOrEmpty(Opts.rootPath) ? thumbFileName : thumbFileName.Replace(Opts.rootPath, ""))
                                .Replace("\\", "/");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors from decoding, cropping, path checks or writing all end up here as a
                // failed result with the exception's message.
                result.Err = 1;
                result.ErrMessage = ex.Message;
            }
            return result;

        }

        /// <summary>
        /// 将Base64字符串保存为图片文件
        /// </summary>
        /// <param name="base64string"></param>
        /// <param name="savePath"></param>
        public static void SaveBase64ToFile(string base64string, string savePath)
        {
            // Convert.FromBase64String throws FormatException on invalid input, and MagickImage
            // throws if the bytes are not a decodable image. Neither is caught here, so both reach
            // the caller.
            using (var image = new MagickImage(Convert.FromBase64String(base64string)))
            {
                image.Write(savePath);
            }
        }

        /// <summary>
        /// 文件上传方式
        /// </summary>
        private enum Engine
        {
            /// <summary>
            /// Fixed by the constructor that ran, and read only by SaveAsync to choose the save
            /// path.
            /// </summary>
            IFormFile = 1,
            MultipartSection = 2
        }
    }
}
