using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace PELVAVIO.NetCore.Mvc.Extensions.MvcPager
{
    /// <summary>
    /// The class DisplayNameExtensions.
    /// </summary>
    public static class DisplayNameExtensions
    {
        /// <summary>
        /// Returns the display name for <paramref name="expression">expression</paramref>.
        /// </summary>
        /// <typeparam name="TModel">The type of the t model.</typeparam>
        /// <typeparam name="TValue">The type of the t value.</typeparam>
        /// <param name="html">The <see cref="IHtmlHelper">HTML helper</see> instance that this method extends.</param>
        /// <param name="expression">An expression to be evaluated against the view model.</param>
        public static string DisplayNameFor<TModel, TValue>(this IHtmlHelper<PagedList<TModel>> html, Expression<Func<TModel, TValue>> expression)
        {
            // Treats the paged list as a sequence of TModel, so a view typed to PagedList can
            // label columns with an expression over a single item.
            return html.DisplayNameForInnerType(expression);
        }
    }
}
