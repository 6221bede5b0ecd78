/*
 * Holds named string constants, each a single UTF-16 character in the Unicode Private Use Area, so
 * callers can refer to icon characters by name instead of raw escapes.
 */
namespace BelraRex.Ui
{
    /// <summary>
    /// Being const, each value is compiled into the assemblies that use it, so changing one here
    /// needs those callers rebuilt.
    /// </summary>
    public static class Glyphs
    {
        /// <summary>
        /// These characters only draw as intended in a font that maps these Private Use Area code
        /// points; other fonts may show a placeholder box.
        /// </summary>
        public const string Bolt = "\uE618";
        public const string Restart = "\uF190";
        public const string Bell = "\uF114";
        public const string Library = "\uF462";
        public const string List = "\uECD9";
        public const string Drive = "\uE6E3";
        public const string Settings = "\uF6A9";
        public const string Info = "\uF4A3";
        public const string Add = "\uF109";
        public const string Folder = "\uF418";
        public const string Star = "\uF70F";
        public const string Warning = "\uF869";
        public const string Search = "\uF68F";
        public const string Dismiss = "\uF369";
        public const string Menu = "\uF560";
        public const string Checkmark = "\uF294";
        public const string Blocked = "\uF62D";
        public const string Record = "\uF661";
        public const string Refresh = "\uF13D";
        public const string People = "\uF5A8";
        public const string ChevronRight = "\uF2B0";
        public const string ChevronDown = "\uF2A3";
        public const string ChevronUp = "\uF2B6";
        public const string Reorder = "\uEF7F";
        public const string Stop = "\uF72A";
        public const string Save = "\uF67F";
        public const string Copy = "\uF32B";
        public const string Share = "\uF6AF";
        public const string Shield = "\uF6BE";
    }
}
