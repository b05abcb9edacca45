/*
 * Holds a width and height pair that serves as the compression, crop and thumbnail target. It also
 * computes the size an image is resized to before a centred crop.
 */
namespace PELVAVIO.NetCore.Mvc.Extensions.Upload
{
    /// <summary>
    /// 尺寸类
    /// </summary>
    public class USize
    {
        public USize() { }
        /// <param name="w"></param>
        /// <param name="h"></param>
        public USize(int w , int h)
        {
            Width = w;
            Height = h;
        }
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>
        /// 获取用于计算裁剪图片尺寸, 修复图片长宽比与 size 相差过大而裁剪时被裁掉太多的问题
        /// </summary>
        /// <param name="size"></param>
        /// <returns>比 size 略大指定画布的图片尺寸</returns>
        public USize GetScaleSizeBeforeCrop(USize size)
        {
            var ret = new USize(size.Width,size.Height);

            //图片尺寸与画布比例
            var widthRatio = (double)this.Width / size.Width;
            var heightRatio = (double)this.Height / size.Height;

            // Example: this is 1000x500 and size is 640x480, so the ratios are 1.5625 and about
            // 1.04. The first branch keeps Height 480 and sets Width to 1000*480/500 = 960, giving
            // 960x480, which covers the canvas. Integer division truncates, and a zero Height on
            // this instance throws DivideByZeroException.
            if (widthRatio >= heightRatio)
            {
                ret.Width = this.Width * size.Height / this.Height;
            }
            else
            {
                // Example: 500x1000 into 640x480 keeps Width 640 and sets Height to 1000*640/500 =
                // 1280, so the result is 640x1280.
                ret.Height = this.Height * size.Width / this.Width;
            }
            return ret;
        }
        
        /// <returns></returns>
        public override string ToString()
        {
            return $"{Width} x {Height}";
        }
    }
}
