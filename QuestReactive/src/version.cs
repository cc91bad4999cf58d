namespace Quest.Reactive
{
    /// <summary>
    /// Build version constants; Full joins Short with a zero patch part and BuildNumber, so keep
    /// the three in step.
    /// </summary>
    internal class Version
    {
        public const string Short = "3.0";
        public const string BuildNumber = "151";
        public const string Full = "3.0.0.151";
        public const string CurYear = "2023";
        public const string CopyRight = "© 2023 Quest Software Inc.   ALL RIGHTS RESERVED.";
    }
}
