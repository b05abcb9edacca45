/*
 * Renders an UploaderScript element as a script tag that loads the uploader script. The script is
 * either referenced by URL from static files or inlined from a resource embedded in this assembly
 * as a base64 data URI.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Razor.TagHelpers;
using System.IO;
using Microsoft.Extensions.FileProviders;
using System.Reflection;
using Microsoft.Extensions.Primitives;

namespace PELVAVIO.NetCore.Mvc.Extensions.Upload
{
    /// <summary>
    /// 上传文件脚本
    /// </summary>
    [HtmlTargetElement("UploaderScript", TagStructure = TagStructure.WithoutEndTag)]
    public class UploaderScriptTagHelper : TagHelper
    {
        /// <summary>
        /// 使用开发版的脚本文件
        /// </summary>
        public bool ScriptDebug { get; set; } = false;

        /// <summary>
        /// 使用静态链接
        /// </summary>
        public bool UseStaticFiles { get; set; } = true;

        /// <summary>
        /// 处理
        /// </summary>
        /// <param name="context"></param>
        /// <param name="output"></param>
        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            // The source tag is self-closing, but HTML requires an explicit end tag on script, so
            // both tags are emitted.
            output.TagMode = TagMode.StartTagAndEndTag;
            output.TagName = "script";
            if (UseStaticFiles)
            {
                output.Attributes.SetAttribute("src", "/pelvavio.js/jquery.uploader.min.js");
            }
            else
            {
                var fileProvider = new EmbeddedFileProvider(Assembly.GetExecutingAssembly());

                // ScriptDebug matters only on this branch, where it selects the unminified
                // resource.
                string fileName = ScriptDebug ? "wwwroot.pelvavio.js.jquery.uploader.js" : "wwwroot.pelvavio.js.jquery.uploader.min.js";
                var fileInfo = fileProvider.GetFileInfo(fileName);

                if (fileInfo == null || !fileInfo.Exists)
                {
                    // A missing resource yields an empty src instead of an error.
                    output.Attributes.SetAttribute("src", "");
                    return;
                }
                using Stream stream = fileInfo.CreateReadStream();

                // The whole script is read and inlined on every render, so each page carries it at
                // about four thirds of its byte size.
                output.Attributes.SetAttribute("src", "data:application/javascript;base64," + stream.ToBase64String());
            }
        }
    }
}
