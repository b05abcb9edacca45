using System;
using System.Collections.Generic;
using System.Linq;

namespace PELVAVIO.NetCore.Mvc.Extensions.MvcPager
{
    /// <summary>
    /// 分页列表, 只含当前页的数据
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class PagedList<T> : List<T>
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="allItems">全部数据</param>
        /// <param name="pageIndex">页码, 从 1 开始</param>
        /// <param name="pageSize">每页条数</param>
        public PagedList(IEnumerable<T> allItems, int pageIndex, int pageSize)
        {
            var items = allItems.ToList();
            TotalItemCount = items.Count;
            CurrentPageIndex = pageIndex;
            PageSize = pageSize;
            AddRange(items.Skip((pageIndex - 1) * pageSize).Take(pageSize));
        }

        /// <summary>
        /// 当前页码
        /// </summary>
        public int CurrentPageIndex { get; }

        /// <summary>
        /// 每页条数
        /// </summary>
        public int PageSize { get; }

        /// <summary>
        /// 总条数
        /// </summary>
        public int TotalItemCount { get; }

        /// <summary>
        /// 总页数
        /// </summary>
        public int TotalPageCount => (int)Math.Ceiling(TotalItemCount / (double)PageSize);
    }
}
