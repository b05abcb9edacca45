using System;

namespace PELVAVIO.NetCore.Mvc.Extensions.Upload
{
    /// <summary>
    /// 上传文件结果
    /// </summary>
    public class UploadResult
    {
        /// <summary>
        /// Err is 0 on success and 1 on failure. The uploader starts it at 1 and clears it only
        /// after the file is written.
        /// </summary>
        public int Err { get; set; }
        /// <summary>
        /// 前端传上来的原始文件名
        /// </summary>
        public string OriginalName { get; set; } = "";
        /// <summary>
        /// 图片原图链接地址
        /// </summary>
        public string Url { get; set; } = "";
        /// <summary>
        /// 缩略图链接地址
        /// </summary>
        public string ThumbUrl { get; set; } = "";
        /// <summary>
        /// GUID 标识
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// 错误消息
        /// </summary>
        public string ErrMessage { get; set; } = "";

    }
}
