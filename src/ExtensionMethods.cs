/*
 * Two helpers. One reads a whole stream into memory and Base64-encodes it. The other uses
 * reflection to find an enum member's Description attribute.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace PELVAVIO.NetCore.Mvc.Extensions
{
    /// <summary>
    /// 扩展方法
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// 读取流的全部内容并转为 Base64 字符串
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static string ToBase64String(this Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                // Copying starts at the stream's current position, so a stream that was partly
                // read gives only what remains.
                stream.CopyTo(memory);
                return Convert.ToBase64String(memory.ToArray());
            }
        }

        /// <summary>
        /// 获取枚举成员的 [Description] 文本, 没有时为空字符串
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetDescription(this Enum value)
        {
            // A value that is not a single named member, such as a combined flag set or an
            // undefined number, has no field with its ToString name, so field is null and the
            // result is the empty string.
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute == null ? "" : attribute.Description;
        }
    }
}
