/*
 * A resource filter that runs before model binding and removes the form-based value providers. The
 * framework then does not read the request body as a form, and the action can read the multipart
 * sections itself.
 */
using System;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace PELVAVIO.NetCore.Mvc.Extensions.Upload
{
    /// <summary>
    /// 禁用表单模型绑定, 由 Action 自行读取请求正文
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class DisableFormValueModelBindingAttribute : Attribute, IResourceFilter
    {
        /// <summary>
        /// 移除表单值提供程序
        /// </summary>
        /// <param name="context"></param>
        public void OnResourceExecuting(ResourceExecutingContext context)
        {
            var factories = context.ValueProviderFactories;
            // All three factories read the form, so any one left in the list would make binding
            // consume the body before the action sees it.
            factories.RemoveType<FormValueProviderFactory>();
            factories.RemoveType<FormFileValueProviderFactory>();
            factories.RemoveType<JQueryFormValueProviderFactory>();
        }

        /// <summary>
        /// 无需处理
        /// </summary>
        /// <param name="context"></param>
        public void OnResourceExecuted(ResourceExecutedContext context)
        {
        }
    }
}
