/*
 * Renders a self-closed MvcPagerScript element as a script tag whose source is picked by
 * UseStaticFiles: either a fixed static path or the assembly's embedded script, inlined as a
 * base64 data URI.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.FileProviders;
using System.Reflection;

namespace PELVAVIO.NetCore.Mvc.Extensions.MvcPager
{
    [HtmlTargetElement("MvcPagerScript", TagStructure = TagStructure.WithoutEndTag)]
    public class MvcPagerScriptTagHelper : TagHelper
    {
        public bool UseStaticFiles { get; set; } = true;

        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            // The element is written without an end tag in Razor, but an HTML script element needs
            // its closing tag, so the mode is switched before output.
            output.TagMode = TagMode.StartTagAndEndTag;
            output.TagName = "script";

            if (UseStaticFiles)
            {
                output.Attributes.SetAttribute("src", "/pelvavio.js/MvcPager.min.js");
            }
            else
            {
                var fileProvider = new EmbeddedFileProvider(Assembly.GetExecutingAssembly());
                var fileName = "wwwroot.pelvavio.js.MvcPager.min.js";
                var fileInfo = fileProvider.GetFileInfo(fileName);
                // When the embedded resource is absent, src is emitted empty rather than throwing.
                if (fileInfo == null || !fileInfo.Exists)
                {
                    output.Attributes.SetAttribute("src", "");
                }
                else
                {
                    using var stream = fileInfo.CreateReadStream();
                    output.Attributes.SetAttribute("src", "data:application/javascript;base64," + stream.ToBase64String());
                }
            }
        }
    }
}
