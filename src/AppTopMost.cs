namespace FirstInfoView
{
    /// <summary>
    /// Whether app windows stay above other windows. The default is that
    /// everything stays on top.
    /// </summary>
    public static class AppTopMost
    {
        /// <summary>
        /// True (the default) when app windows stay above other windows.
        /// </summary>
        public static bool Enabled { get; set; } = true;
    }
}
