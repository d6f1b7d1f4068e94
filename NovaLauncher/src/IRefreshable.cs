namespace NovaLauncher
{
    /// <summary>
    /// 启动器页面的可刷新契约。
    /// </summary>
    public interface IRefreshable
    {
        /// <summary>重新加载本页依赖的数据。</summary>
        void Refresh();
    }
}
