/*
 * Provides MVC upload endpoints for a derived controller. PostAsync streams every file part of a
 * multipart request through Uploader and returns all the results. KindeditorPostAsync saves only
 * the first file part and answers with error, message and url fields. KindeditorFilesManager lists
 * a folder under the Kindeditor upload root for browsing. Both upload actions read the raw request
 * body part by part with MultipartReader and save under the hosting environment's WebRootPath. The
 * private comparers order the full physical paths of directories and files for the listing.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using System.Text.Unicode;
using System.Linq;
using Microsoft.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;

namespace PELVAVIO.NetCore.Mvc.Extensions.Upload
{
    /// <summary>
    /// 文件上传控制器基类
    /// </summary>
    public abstract class UploaderControllerBase : Controller
    {
        /// <summary>
        /// 服务器环境信息
        /// </summary>
        protected IHostingEnvironment host;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="environment"></param>
        public UploaderControllerBase(IHostingEnvironment environment)
        {
            // Supplies WebRootPath, the physical root that every save and listing is resolved
            // against.
            host = environment;
        }

        /// <summary>
        /// Only its default MultipartBoundaryLengthLimit is used, to cap the boundary taken from
        /// Content-Type.
        /// </summary>
        private static readonly FormOptions _defaultFormOptions = new FormOptions();

        /// <summary>
        /// 获取编码
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        private static Encoding GetEncoding(MultipartSection section)
        {
            // Uses the charset declared in the section's Content-Type. When that header is missing
            // or unparsable, UTF-8 is returned instead.
            var hasMediaTypeHeader = MediaTypeHeaderValue.TryParse(section.ContentType, out MediaTypeHeaderValue mediaType);
            // UTF-7 is insecure and should not be honored. UTF-8 will succeed in most cases.
            if (!hasMediaTypeHeader || Encoding.UTF7.Equals(mediaType.Encoding))
            {
                return Encoding.UTF8;
            }
            return mediaType.Encoding;
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="root">文件上传的顶级目录</param>
        /// <param name="ext">文件类型 image media excel pdf zip all</param>
        /// <param name="maxSize"></param>
        /// <param name="comp"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="cut"></param>
        /// <param name="thumb"></param>
        /// <param name="thumbWidth"></param>
        /// <param name="thumbHeight"></param>
        /// <returns></returns>
        [HttpPost]
        [DisableFormValueModelBinding]
        public async Task<IActionResult> PostAsync(
            string root = "/UploadFiles/",
            string ext = "image",
            Int16 maxSize = 3,
            bool comp = true,
            int width = 640,
            int height = 480,
            bool cut = false,
            bool thumb = false,
            int thumbWidth = 300,
            int thumbHeight = 300)
        {
            // Non-multipart requests get a failure JSON before any of the body is read.
            if (!MultipartRequestHelper.IsMultipartContentType(Request.ContentType))
            {
                return Json(new UploaderResult
                {
                    Err = 1,
                    ErrMessage = "错误的请求",
                });
            }

            //文件类型处理
            UploaderOptions.ExtMode extMode = UploaderOptions.ExtMode.all;
            // ext is lowercased before parsing, so "PDF" selects ExtMode.pdf. Enum.TryParse also
            // accepts numbers, so "4" selects pdf too. An unknown name such as "docs" leaves
            // ExtMode.all, under which Uploader skips type checks.
            if (Enum.TryParse(typeof(UploaderOptions.ExtMode), ext.ToLower(), out var res))
            {
                extMode = (UploaderOptions.ExtMode)res;
            }

            // One options object serves every file part in the request. GUID names give each part
            // a fresh file name, and DateString places files in a folder named by year and month
            // under root.
            var opt = new UploaderOptions(extMode)
            {
                fileNameMode = UploaderOptions.FileNameMode.GUID,
                folderNameMode = UploaderOptions.FolderNameMode.DateString,
                enabledCompression = comp,
                compressionSize = new USize(width, height),
                maxSize = maxSize,
                rootPath = host.WebRootPath,
                dirPath = root,

                enabledCut = cut,
                enabledThumb = thumb,
                thumbSize = new USize(thumbWidth, thumbHeight),
            };
            // The boundary from Content-Type, limited to the default length, tells MultipartReader
            // where each part begins and ends in the raw body stream.
            var boundary = MultipartRequestHelper.GetBoundary(MediaTypeHeaderValue.Parse(Request.ContentType), _defaultFormOptions.MultipartBoundaryLengthLimit);
            var reader = new MultipartReader(boundary, HttpContext.Request.Body);

            var section = await reader.ReadNextSectionAsync();

            List<UploadResult> uploadResults = new List<UploadResult>();
            // Parts are handled strictly in order, and each file part is fully saved before the
            // next is requested, because the reader moves forward through the single request
            // stream. Parts without a parsable Content-Disposition, or without a file, are
            // skipped.
            while (section != null)
            {
                if (ContentDispositionHeaderValue.TryParse(
                    section.ContentDisposition, out ContentDispositionHeaderValue contentDisposition))
                {
                    if (MultipartRequestHelper.HasFileContentDisposition(contentDisposition))
                    {
                        var uploader = new Uploader(section);
                        uploadResults.Add(await uploader.SaveAsync(opt));
                    }
                }
                section = await reader.ReadNextSectionAsync();
            }

            // The count is zero when no part carried a file, even if other form fields were sent.
            if (uploadResults.Count == 0)
            {
                return Json(new UploaderResult
                {
                    Err = 1,
                    ErrMessage = "没有接收到任何数据"
                });
            }

            // Err 0 here means only that at least one file part arrived. Each entry in Content
            // carries its own Err and message, so a request can succeed overall while single files
            // fail.
            return Json(new UploaderResult
            {
                Err = 0,
                ErrMessage = "",
                TotalCount = uploadResults.Count,
                Content = uploadResults
            });
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="root">文件上传的顶级目录</param>
        /// <param name="dir">文件类型(image/flash/media/file)</param>
        /// <param name="maxSize"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        [HttpPost]
        [DisableFormValueModelBinding]
        public async Task<IActionResult> KindeditorPostAsync(
            string root = "/UploadFiles/Kindeditor/",
            string dir = "image",
            Int16 maxSize = 3,
            int width = 720,
            int height = 720)
        {
            if (!MultipartRequestHelper.IsMultipartContentType(Request.ContentType))
            {
                return Json(new
                {
                    error = 1,
                    message = "错误的请求",
                });
            }

            // Accepts images only, always compressed to fit width x height, with no cut and no
            // thumbnail. dir becomes a subfolder of root, for example
            // "/UploadFiles/Kindeditor/image/". Uploader's folder check rejects any combination
            // that resolves outside WebRootPath.
            UploaderOptions opt = new UploaderOptions(UploaderOptions.ExtMode.image)
            {
                extMode = UploaderOptions.ExtMode.image,
                fileNameMode = UploaderOptions.FileNameMode.GUID,
                folderNameMode = UploaderOptions.FolderNameMode.DateString,
                enabledCompression = true,
                compressionSize = new USize(width, height),
                maxSize = maxSize,
                rootPath = host.WebRootPath,
                dirPath = root + dir + "/",
                enabledCut = false,
                enabledThumb = false,
            };
            var boundary = MultipartRequestHelper.GetBoundary(MediaTypeHeaderValue.Parse(Request.ContentType), _defaultFormOptions.MultipartBoundaryLengthLimit);
            var reader = new MultipartReader(boundary, HttpContext.Request.Body);

            var section = await reader.ReadNextSectionAsync();

            while (section != null)
            {
                if (ContentDispositionHeaderValue.TryParse(
                    section.ContentDisposition, out ContentDispositionHeaderValue contentDisposition))
                {
                    if (MultipartRequestHelper.HasFileContentDisposition(contentDisposition))
                    {
                        var uploader = new Uploader(section);
                        // Returns after the first file part, so any later parts in the request are
                        // never read or saved.
                        var result = await uploader.SaveAsync(opt);
                        return Json(new
                        {
                            error = result.Err,
                            message = result.ErrMessage,
                            url = result.Url
                        });
                    }
                }
                section = await reader.ReadNextSectionAsync();
            }

            // Reached only when the body contained no file part at all.
            return Json(new
            {
                error = 1,
                message = "没有收到上传的数据"
            });
        }

        /// <summary>
        /// 管理上传文件
        /// </summary>
        /// <param name="dir">文件类型(image/flash/media/file)</param>
        /// <param name="path"></param>
        /// <param name="order">排序(name/size/type/date)</param>
        /// <returns></returns>
        public IActionResult KindeditorFilesManager(
            string dir = "",
            string path = "",
            string order = "name")
        {
            //根目录路径, 网站根目录下的路径, 同 KindeditorPost 默认的 root
            String rootPath = "/UploadFiles/Kindeditor/";

            // dir is restricted to these four names before it is used in any path.
            String[] dirList = "image,flash,media,file".Split(',');
            if (!dirList.Contains(dir))
            {
                return Json(new
                {
                    error = 1,
                    message = "目录名无效"
                });
            }

            //图片扩展名
            String fileTypes = "gif,jpg,jpeg,png,bmp,tif";

            // These hold the listing's answer fields. They stay empty at the top level, where
            // moving up is not possible.
            String currentPath = "";
            String currentUrl = "";
            String currentDirPath = "";
            String moveupDirPath = "";

            // Normalizes the joined path into an absolute one that ends with a separator, so path
            // can be appended directly.
            String GetFileFolderName(string _root, string _dir)
            {
                return Path.GetFullPath(_root + _dir + "/");
            }

            // 目录
            string folder = GetFileFolderName(host.WebRootPath + rootPath, dir);
            // The folder for dir is created on first access, so a new site lists an empty
            // directory instead of failing.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            if (String.IsNullOrEmpty(path))
            {
                currentPath = folder;
                currentUrl = rootPath + dir + "/";
                currentDirPath = "";
                moveupDirPath = "";
            }
            else
            {
                currentPath = folder + path;
                currentUrl = rootPath + dir + "/" + path;
                currentDirPath = path;
                // moveupDirPath drops the last segment: "a/b/" becomes "a/", and "a/" becomes an
                // empty string.
                moveupDirPath = Regex.Replace(currentDirPath, @"(.*?)[^\/]+\/$", "$1");
            }

            //不允许使用..移动到上一级目录
            if (Regex.IsMatch(path, @"\.\."))
            {
                // A path containing ".." anywhere is refused. These checks run after currentPath
                // is built but before it is read.
                return Json(new
                {
                    error = 1,
                    message = "无效路径"
                });
            }
            //最后一个字符不是/
            if (!String.IsNullOrEmpty(path) && !path.EndsWith("/"))
            {
                // A non-empty path must end with "/". That matches the form produced by
                // moveupDirPath and used in currentUrl.
                return Json(new
                {
                    error = 1,
                    message = "无效路径"
                });
            }
            //目录不存在或不是目录
            if (!Directory.Exists(currentPath))
            {
                // Fails for a path that names a file or that does not exist.
                return Json(new
                {
                    error = 1,
                    message = "目录不存在"
                });
            }

            // Both arrays hold full physical paths, which the comparers and the DirectoryInfo and
            // FileInfo calls below work on.
            String[] dirNames = Directory.GetDirectories(currentPath);
            String[] fileNames = Directory.GetFiles(currentPath);

            // Directories are always sorted by name, and only files follow order. Any unrecognized
            // order value falls back to name.
            switch (order)
            {
                case "size":
                    Array.Sort(dirNames, new NameSorter());
                    Array.Sort(fileNames, new SizeSorter());
                    break;
                case "type":
                    Array.Sort(dirNames, new NameSorter());
                    Array.Sort(fileNames, new TypeSorter());
                    break;
                case "date":
                    Array.Sort(dirNames, new NameSorter());
                    Array.Sort(fileNames, new CreateDateSorter());
                    break;
                default:
                    Array.Sort(dirNames, new NameSorter());
                    Array.Sort(fileNames, new NameSorter());
                    break;
            }

            // These Hashtable keys form the JSON the listing returns. file_list holds directories
            // first, then files, each group in its sorted order.
            Hashtable result = new Hashtable();
            result["moveup_dir_path"] = moveupDirPath;
            result["current_dir_path"] = currentDirPath;
            result["current_url"] = currentUrl;
            result["total_count"] = dirNames.Length + fileNames.Length;
            List<Hashtable> dirFileList = new List<Hashtable>();
            result["file_list"] = dirFileList;
            for (int i = 0; i < dirNames.Length; i++)
            {
                DirectoryInfo dirInfo = new DirectoryInfo(dirNames[i]);
                Hashtable hash = new Hashtable();
                hash["is_dir"] = true;
                // has_file is true when the directory holds any file or subdirectory.
                hash["has_file"] = (dirInfo.GetFileSystemInfos().Length > 0);
                hash["filesize"] = 0;
                hash["is_photo"] = false;
                hash["filetype"] = "";
                hash["filename"] = dirInfo.Name;
                hash["datetime"] = dirInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
                dirFileList.Add(hash);
            }
            for (int i = 0; i < fileNames.Length; i++)
            {
                FileInfo fileInfo = new FileInfo(fileNames[i]);
                Hashtable hash = new Hashtable();
                hash["is_dir"] = false;
                hash["has_file"] = false;
                // filesize is a string for files but the number 0 for directories.
                hash["filesize"] = fileInfo.Length.ToString();
                // Compares the lowercased extension, without its dot, against fileTypes, so
                // "X.JPG" counts as a photo.
                hash["is_photo"] = (Array.IndexOf(fileTypes.Split(','), fileInfo.Extension.TrimStart('.').ToLower()) >= 0);
                hash["filetype"] = fileInfo.Extension.TrimStart('.');
                hash["filename"] = fileInfo.Name;
                hash["datetime"] = fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
                dirFileList.Add(hash);
            }

            return Json(result);
        }

        /// <summary>
        /// 排序类
        /// 筛选器
        /// </summary>
        private class NameSorter : IComparer
        {
            /// <summary>
            /// Nulls sort first. Otherwise the full paths are compared with string.CompareTo, which
            /// is culture-sensitive.
            /// </summary>
            public int Compare(object x, object y)
            {
                if (x == null && y == null)
                {
                    return 0;
                }
                if (x == null)
                {
                    return -1;
                }
                if (y == null)
                {
                    return 1;
                }
                FileInfo infoX = new FileInfo(x.ToString());
                FileInfo infoY = new FileInfo(y.ToString());
                return infoX.FullName.CompareTo(infoY.FullName);
            }
        }

        /// <summary>
        /// 排序类
        /// 大小筛选器
        /// </summary>
        private class SizeSorter : IComparer
        {
            /// <summary>
            /// Compares byte lengths. It is used only on file paths, where FileInfo.Length is
            /// available.
            /// </summary>
            public int Compare(object x, object y)
            {
                if (x == null && y == null)
                {
                    return 0;
                }
                if (x == null)
                {
                    return -1;
                }
                if (y == null)
                {
                    return 1;
                }
                FileInfo infoX = new FileInfo(x.ToString());
                FileInfo infoY = new FileInfo(y.ToString());
                return infoX.Length.CompareTo(infoY.Length);
            }
        }

        /// <summary>
        /// 排序类
        /// 类型筛选器
        /// </summary>
        private class TypeSorter : IComparer
        {
            /// <summary>
            /// Compares extensions including the dot, so a file with no extension has an empty
            /// string and sorts first. Array.Sort is not stable, so files with equal extensions end
            /// up in no defined order.
            /// </summary>
            public int Compare(object x, object y)
            {
                if (x == null && y == null)
                {
                    return 0;
                }
                if (x == null)
                {
                    return -1;
                }
                if (y == null)
                {
                    return 1;
                }
                FileInfo infoX = new FileInfo(x.ToString());
                FileInfo infoY = new FileInfo(y.ToString());
                return infoX.Extension.CompareTo(infoY.Extension);
            }
        }

        /// <summary>
        /// 排序类
        /// 创建时间筛选器
        /// </summary>
        private class CreateDateSorter : IComparer
        {
            /// <summary>
            /// Orders by creation time, while the listing displays LastWriteTime, so the shown
            /// dates may not appear sorted.
            /// </summary>
            public int Compare(object x, object y)
            {
                if (x == null && y == null)
                {
                    return 0;
                }
                if (x == null)
                {
                    return -1;
                }
                if (y == null)
                {
                    return 1;
                }
                FileInfo infoX = new FileInfo(x.ToString());
                FileInfo infoY = new FileInfo(y.ToString());
                return infoX.CreationTime.CompareTo(infoY.CreationTime);
            }
        }
    }
}
