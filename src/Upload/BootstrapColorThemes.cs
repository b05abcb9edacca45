namespace PELVAVIO.NetCore.Mvc.Extensions.Upload
{
    /// <summary>
    /// Bootstrap 按钮颜色, unbtn 为不使用按钮样式
    /// </summary>
    public enum BootstrapColorThemes
    {
        unbtn,
        primary,
        secondary,
        success,
        danger,
        warning,
        info,
        light,
        dark
    }
}
