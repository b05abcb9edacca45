/*
 * Takes the upload endpoints from UploaderControllerBase and only passes the injected hosting
 * environment on to the base constructor.
 */
using Microsoft.AspNetCore.Hosting;
using PELVAVIO.NetCore.Mvc.Extensions.Upload;

namespace Example.Controllers
{
    /// <summary>
    /// 上传接口: /Upload/Post, /Upload/KindeditorPost, /Upload/KindeditorFilesManager
    /// </summary>
    public class UploadController : UploaderControllerBase
    {
        public UploadController(IHostingEnvironment environment) : base(environment)
        {
        }
    }
}
