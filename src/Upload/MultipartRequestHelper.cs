/*
 * Checks used while reading a multipart upload as a stream. They test whether the request is
 * multipart at all, pull out the boundary that separates its sections and keep that boundary
 * within a length limit, and tell file sections from plain form fields by their
 * Content-Disposition.
 */
using System;
using System.IO;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace PELVAVIO.NetCore.Mvc.Extensions.Upload
{
    /// <summary>
    /// multipart 请求辅助类
    /// </summary>
    public static class MultipartRequestHelper
    {
        /// <summary>
        /// 是否为 multipart 请求
        /// </summary>
        /// <param name="contentType"></param>
        /// <returns></returns>
        public static bool IsMultipartContentType(string contentType)
        {
            // The text is searched anywhere in the header and case is ignored, so
            // "Multipart/form-data; boundary=x" passes. A null or empty header returns false.
            return !string.IsNullOrEmpty(contentType)
                && contentType.IndexOf("multipart/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// 获取 multipart 分隔符
        /// </summary>
        /// <param name="contentType"></param>
        /// <param name="lengthLimit">分隔符最大长度</param>
        /// <returns></returns>
        public static string GetBoundary(MediaTypeHeaderValue contentType, int lengthLimit)
        {
            // Quotes are removed first, so boundary="abc" gives abc and its length is counted
            // without them. With a limit of 70, a 71-character boundary throws
            // InvalidDataException.
            var boundary = HeaderUtilities.RemoveQuotes(contentType.Boundary).Value;
            if (string.IsNullOrWhiteSpace(boundary))
            {
                throw new InvalidDataException("缺少 multipart 分隔符");
            }
            if (boundary.Length > lengthLimit)
            {
                throw new InvalidDataException($"multipart 分隔符长度超过 {lengthLimit}");
            }
            return boundary;
        }

        /// <summary>
        /// 是否为文件段
        /// </summary>
        /// <param name="contentDisposition"></param>
        /// <returns></returns>
        public static bool HasFileContentDisposition(ContentDispositionHeaderValue contentDisposition)
        {
            // A section counts as a file only when its type is form-data, compared
            // case-sensitively, and it has filename or filename*. A part that has only name="x" is
            // a plain field.
            return contentDisposition != null
                && contentDisposition.DispositionType.Equals("form-data")
                && (!StringSegment.IsNullOrEmpty(contentDisposition.FileName)
                    || !StringSegment.IsNullOrEmpty(contentDisposition.FileNameStar));
        }
    }
}
