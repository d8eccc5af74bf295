namespace Plugins.CustomTitle
{
    public static class SettingNames
    {
        /// <summary>
        /// Turns the jump-list lookup of the document's full path on.
        /// </summary>
        public const string IsEnabled = "CustomTitle.JumpList.IsEnabled";
    }
}
