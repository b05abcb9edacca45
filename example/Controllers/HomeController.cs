/*
 * Serves the example pages: one view for the uploader demo, and one that cuts a fixed list of
 * twelve cities into pages of five using PagedList.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using PELVAVIO.NetCore.Mvc.Extensions.MvcPager;

namespace Example.Controllers
{
    public class City
    {
        [Display(Name = "城市名称")]
        public string Name { get; set; }
    }

    public class HomeController : Controller
    {
        private static readonly City[] Cities = "北京,上海,广州,深圳,杭州,南京,成都,重庆,武汉,西安,天津,苏州"
            .Split(',').Select(name => new City { Name = name }).ToArray();

        /// <summary>
        /// 上传示例
        /// </summary>
        public IActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// 分页示例, 每页 5 条
        /// </summary>
        public IActionResult Paged(int page = 1)
        {
            // PagedList skips (page - 1) * 5 cities and takes five, so page 2 shows the sixth to
            // tenth. Twelve items give 3 pages, because 12 / 5 is rounded up.
            return View(new PagedList<City>(Cities, page, 5));
        }
    }
}
