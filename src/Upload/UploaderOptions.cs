/*
 * Carries every setting Uploader reads during a save: accepted types, size limit, storage folder
 * and naming, and the image compression, crop and thumbnail targets. ExtMode.all is 0, and
 * Uploader skips type checks for it. The accepted list exts is derived from extMode through a
 * table this instance fills in its constructor. ChangeExt re-derives that list and AddExt appends
 * to it, so additions must come after the last ChangeExt. Setting the extMode property directly
 * does not refresh exts.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

namespace PELVAVIO.NetCore.Mvc.Extensions.Upload
{
    /// <summary>
    /// 上传器设置类
    /// </summary>
    public class UploaderOptions
    {
        /// <summary>
        /// 文件类型枚举
        /// </summary>
        public enum ExtMode
        {
            /// <summary>
            /// 图片
            /// </summary>
            image = 1,
            /// <summary>
            /// 媒体文件
            /// </summary>
            media,
            /// <summary>
            /// 微软Excel
            /// </summary>
            excel,
            /// <summary>
            /// PDF文件
            /// </summary>
            pdf,
            /// <summary>
            /// 压缩文件
            /// </summary>
            zip,
            /// <summary>
            /// 全部文件
            /// </summary>
            all = 0
        }

        /// <summary>
        /// 文件名称模式
        /// </summary>
        public enum FileNameMode
        {
            /// <summary>
            /// 不修改源文件名
            /// </summary>
            None,
            /// <summary>
            /// 日期格式文件名(yyyyMMddHHmmssfff)
            /// </summary>
            DateTime,
            /// <summary>
            /// GUID文件名(Guid.NewGuid().ToString())
            /// </summary>
            GUID
        }

        /// <summary>
        /// 文件夹名称模式
        /// </summary>
        public enum FolderNameMode
        {
            /// <summary>
            /// 按日期格式创建文件夹(yyyy-MM)
            /// </summary>
            DateString = 1,
            /// <summary>
            /// 按文件类型创建文件夹(ExtMode.ToString())
            /// </summary>
            ExtModeString
        }

        /// <summary>
        /// 映射水印位置
        /// </summary>
        public enum MarkPosition
        {
            /// <summary>
            /// 左上
            /// </summary>
            LT = 1,
            /// <summary>
            /// 右上
            /// </summary>
            RT = 2,
            /// <summary>
            /// 右下
            /// </summary>
            RB = 3,
            /// <summary>
            /// 左下
            /// </summary>
            LB = 4,
        }

        /// <summary>
        /// 启用图片压缩
        /// </summary>
        public bool enabledCompression { get; set; }
        /// <summary>
        /// 启用图片水印
        /// </summary>
        public bool enabledMark { get; set; }
        /// <summary>
        /// 启用缩略图
        /// </summary>
        public bool enabledThumb { get; set; }
        /// <summary>
        /// 文件类型
        /// </summary>
        public ExtMode extMode { get; set; } = ExtMode.image;

        /// <summary>
        /// 文件类型列表
        /// </summary>
        public string[] exts { get; set; } = new string[] { };

        /// <summary>
        /// 最大文件上传大小(单位为MB)
        /// </summary>
        public Int16 maxSize { get; set; } = 3;

        /// <summary>
        /// 物理根路径
        /// </summary>
        public string rootPath { get; set; } = "";

        /// <summary>
        /// 保存到文件夹的相对路径
        /// </summary>
        public string dirPath { get; set; } = "/UploadFiles/";

        /// <summary>
        /// 文件夹名称模式
        /// </summary>
        public FolderNameMode folderNameMode { get; set; } = FolderNameMode.DateString;


        /// <summary>
        /// 文件名保存模式
        /// </summary>
        public FileNameMode fileNameMode { get; set; } = FileNameMode.GUID;


        /// <summary>
        /// 如果使用图片压缩功能, 设置压缩后的宽高尺寸 
        /// </summary>
        public USize compressionSize { get; set; } = new USize(640, 480);

        /// <summary>
        /// 启用图片裁剪功能
        /// </summary>
        public bool enabledCut { get; set; } = true;

        /// <summary>
        /// 用于映射水印图片文件
        /// </summary>
        public string markFile { get; set; } = "";

        /// <summary>
        /// 水印位置
        /// </summary>
        public MarkPosition markPosition { get; set; } = MarkPosition.RB;
        /// <summary>
        /// 缩略图名称后缀
        /// </summary>
        public string thumbSuffix { get; set; } = "_thumb";

        /// <summary>
        /// 缩略图尺寸
        /// </summary>
        public USize thumbSize { get; set; } = new USize(320, 240);

        /// <summary>
        /// Maps each ExtMode name, as produced by ToString, to its accepted entries. Content-type
        /// entries are compared exactly, or used as regular expressions, against the upload's
        /// Content-Type and the type mapped from its extension. "*.ext" entries are compared with
        /// the lowercased file-name extension.
        /// </summary>
        private readonly Hashtable extTable = new Hashtable();

        /// <summary>
        /// 数组初始化
        /// </summary>
        public UploaderOptions(ExtMode ext = ExtMode.image)
        {
            // The "all" entry is looked up only when extMode is all, and Uploader skips
            // verification for that mode.
            extTable.Add("all", new string[] { "*/*" });
            extTable.Add("image", new string[] { "image/*" });
            extTable.Add("media", new string[] { "application/x-shockwave-flash",
                    "audio/*",
                    "video/*"
                });
            //vnd.openxmlformats-officedocument.spreadsheetml.sheet 是新版 Excel的非标准扩展名, 旧版 Excel是 vnd.ms-excel 
            //不过新版的 Excel 能正确解析 vnd.ms-excel应该是因为微软做了向下兼容
            extTable.Add("excel", new string[] {
                    "application/vnd.ms-excel",
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
                });
            extTable.Add("office", new string[] {
                    "*.doc","*.docx",
                    "*.xlc", "*.xlcx",
                    "*.ppt","*.pptx"
                });
            extTable.Add("pdf", new string[] { "application/pdf" });
            // Archives are matched both by content type and by the "*.rar" and "*.7z" name
            // patterns.
            extTable.Add("zip", new string[] {
                 "application/octet-strea",
                 "application/x-zip-compressed",
                 "application/zip",
                 "*.rar","*.7z",
                });

            // The table must be filled before SetExts runs, because SetExts reads it.
            extMode = ext;
            SetExts();
        }

        /// <summary>
        /// 设置扩展名
        /// </summary>
        private void SetExts()
        {
            // A cast value outside the named modes finds no key, and exts becomes null.
            exts = (string[])extTable[extMode.ToString()];
        }

        /// <summary>
        /// 添加扩展名
        /// </summary>
        /// <param name="ext"></param>
        /// <returns></returns>
        public UploaderOptions AddExt(string ext)
        {
            // exts is replaced with a new, longer array rather than changed in place. Returning
            // this allows chaining, as in new UploaderOptions().AddExt("*.webp").
            List<string> s = exts.ToList();
            s.Add(ext);
            exts = s.ToArray();
            return this;
        }

        /// <summary>
        /// 添加扩展名
        /// </summary>
        /// <param name="exts"></param>
        /// <returns></returns>
        public UploaderOptions AddExt(string[] exts)
        {
            // The parameter shadows the property, so this.exts names the stored list. Entries are
            // appended in the given order, and duplicates are kept.
            List<string> s = this.exts.ToList();
            s.AddRange(exts);
            this.exts = s.ToArray();
            return this;
        }

        /// <summary>
        /// 更改扩展名
        /// </summary>
        /// <param name="ext"></param>
        /// <returns></returns>
        public UploaderOptions ChangeExt(ExtMode ext)
        {
            // Replaces exts with the table list for the new mode, discarding anything added
            // earlier through AddExt.
            extMode = ext;
            SetExts();
            return this;
        }

    }
}
