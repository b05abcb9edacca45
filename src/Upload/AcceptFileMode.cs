using System.ComponentModel;

namespace PELVAVIO.NetCore.Mvc.Extensions.Upload
{
    /// <summary>
    /// 文件选择框可选择的文件类型, 名称小写后即上传接口的 ext 参数
    /// </summary>
    public enum AcceptFileMode
    {
        /// <summary>
        /// 不限制
        /// </summary>
        None,
        /// <summary>
        /// 图片
        /// </summary>
        [Description("image/*")]
        Image,
        /// <summary>
        /// 媒体文件
        /// </summary>
        [Description("application/x-shockwave-flash,audio/*,video/*")]
        Media,
        /// <summary>
        /// 微软Excel
        /// </summary>
        [Description("application/vnd.ms-excel,application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")]
        Excel,
        /// <summary>
        /// PDF文件
        /// </summary>
        [Description("application/pdf")]
        Pdf,
        /// <summary>
        /// 压缩文件
        /// </summary>
        [Description("application/x-zip-compressed,application/zip,.rar,.7z")]
        Zip
    }
}
