/*
 * Renders an uploader element as a label that carries the upload settings in data- attributes and
 * wraps a hidden file input, so clicking the label opens the file picker. Theme, action, multiple
 * and accept values come from the tag's own attributes. The child content, or a default caption
 * when it is blank, is written before the input.
 */
using Microsoft.AspNetCore.Razor.TagHelpers;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;

namespace PELVAVIO.NetCore.Mvc.Extensions.Upload
{
    /// <summary>
    /// 文件上传
    /// </summary>
    [HtmlTargetElement("uploader")]
    public class UploaderTagHelper : TagHelper
    {
        /// <summary>
        /// 组件样式
        /// </summary>
        public BootstrapColorThemes Theme { get; set; } = BootstrapColorThemes.unbtn;

        /// <summary>
        /// 组件自定义样式扩展
        /// </summary>
        public string ThemeExtension { get; set; }

        /// <summary>
        /// 文件上传地址
        /// </summary>
        public string UploaderAction { get; set; }

        /// <summary>
        /// 文件上传时是否是允许多文件上传
        /// </summary>
        public bool UploaderMultiple { get; set; }

        /// <summary>
        /// 限制文件上传类型
        /// </summary>
        public AcceptFileMode UploaderAccept { get; set; }

        /// <summary>
        /// 处理具体内容
        /// </summary>
        /// <param name="context"></param>
        /// <param name="output"></param>
        /// <returns></returns>
        public async override Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
        {
            output.TagMode = TagMode.StartTagAndEndTag;
            output.TagName = "label";

            output.Attributes.SetAttribute("tabindex", "-1");
            output.Attributes.SetAttribute("data-role", "uploader");
            // An unbtn theme gives no button classes; any other value named X gives "btn btn-X",
            // and a non-empty ThemeExtension is then appended after a space.
            var theme = Theme != BootstrapColorThemes.unbtn ? "btn btn-" + Theme.ToString() : "";
            if (!string.IsNullOrEmpty(ThemeExtension))
            {
                theme += " " + ThemeExtension;
            }
            output.Attributes.SetAttribute("class", theme);
            output.Attributes.SetAttribute("data-uploader-action", UploaderAction);
            output.Attributes.SetAttribute("data-uploader-multiple", UploaderMultiple ? "true" : "false");
            // The extension list is the lowercased enum name, while the accept value is the enum's
            // description, so the two attributes draw on different parts of the same member.
            output.Attributes.SetAttribute("data-uploader-ext", UploaderAccept.ToString().ToLower());
            output.Attributes.SetAttribute("data-uploader-accept", UploaderAccept.GetDescription());

            var inputBuilder = new TagBuilder("input");
            inputBuilder.TagRenderMode = TagRenderMode.SelfClosing;
            // Each render picks a fresh suffix between 1000 and 9998, because Random.Next excludes
            // its upper bound.
            inputBuilder.MergeAttribute("name", "uploader_" + new Random().Next(1000, 9999).ToString());
            inputBuilder.MergeAttribute("type", "file");
            inputBuilder.MergeAttribute("data-role", "uploader-fileinput");
            inputBuilder.MergeAttribute("style", "display:none;");

            if (UploaderMultiple)
            {
                inputBuilder.MergeAttribute("multiple", "multiple");
            }
            // With None no accept filter is set, so the picker shows every file type.
            if (UploaderAccept != AcceptFileMode.None)
            {
                inputBuilder.MergeAttribute("accept", UploaderAccept.GetDescription());
            }
            // Child content is read only when no other tag helper has already set this element's
            // content; otherwise nothing is appended here, including the file input.
            if (!output.IsContentModified)
            {
                var content = await output.GetChildContentAsync();

                // Blank or whitespace-only content is replaced by a default caption so the label
                // has visible text.
                if (content.IsEmptyOrWhiteSpace)
                {
                    output.Content.AppendHtml("浏览…");
                    output.Content.AppendHtml(inputBuilder);
                }
                else
                {
                    output.Content.AppendHtml(content);
                    output.Content.AppendHtml(inputBuilder);
                }
            }
        }
    }
}
