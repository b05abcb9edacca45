namespace PELVAVIO.NetCore.Mvc.Extensions.Upload
{
    /// <summary>
    /// 返回结果类
    /// </summary>
    public class UploaderResult
    {
        /// <summary>
        /// 错误码
        /// </summary>
        public int Err { get; set; }
        /// <summary>
        /// 结果总数
        /// </summary>
        public int TotalCount { get; set; }
        /// <summary>
        /// 成功响应结果
        /// </summary>
        public object Content { get; set; }
        /// <summary>
        /// 错误消息
        /// </summary>
        public string ErrMessage { get; set; } = "";
    }
}
