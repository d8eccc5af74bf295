/*
 * Holds the groups an import produces: one per Outlook category plus the current calendar's
 * default group, and maps an item's category string to one of them. SetDefaultGroup must be called
 * before GetGroup, which throws while no default is set. MapOutlookColorToColor turns an Outlook
 * category color index into a color value built from red, green and blue components.
 */
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar;

/// <summary>
/// Derives from List&lt;Group&gt;, so callers add category groups with Add and GetGroup can search
/// the list with LINQ.
/// </summary>
public class OutlookGroups : List<Group>
{
    /// <summary>
    /// Null until SetDefaultGroup is first called; GetGroup checks for that.
    /// </summary>
    public Group DefaultGroup { get; private set; } = null!;

    /// <summary>
    /// Keeps at most one default group in the list: the previous default is removed before the new
    /// one is appended at the end. After calendars A and then B are processed, the list holds the
    /// category groups followed by B's group only.
    /// </summary>
    public void SetDefaultGroup(Group defaultGroup)
    {
        if (Contains(DefaultGroup))
            Remove(DefaultGroup);

        DefaultGroup = defaultGroup;
        Add(DefaultGroup);
    }

    /// <summary>
    /// Accepts indexes 0 through 25, each mapped to fixed red, green and blue components read from
    /// ConstantLookup. Any other index throws ArgumentOutOfRangeException, which is not a
    /// COMException, so in GetEvents it is not caught by the category loop's handler and propagates
    /// out.
    /// </summary>
    public static int MapOutlookColorToColor(int outlookColor)
    {
        return outlookColor switch
        {
            0 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(4), (byte)ConstantLookup.GetInt(5), (byte)ConstantLookup.GetInt(6)),
            1 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(7), (byte)ConstantLookup.GetInt(8), (byte)ConstantLookup.GetInt(9)),
            2 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(10), (byte)ConstantLookup.GetInt(11), (byte)ConstantLookup.GetInt(12)),
            3 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(13), (byte)ConstantLookup.GetInt(14), (byte)ConstantLookup.GetInt(15)),
            4 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(16), (byte)ConstantLookup.GetInt(17), (byte)ConstantLookup.GetInt(18)),
            5 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(19), (byte)ConstantLookup.GetInt(20), (byte)ConstantLookup.GetInt(21)),
            6 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(22), (byte)ConstantLookup.GetInt(23), (byte)ConstantLookup.GetInt(24)),
            7 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(25), (byte)ConstantLookup.GetInt(26), (byte)ConstantLookup.GetInt(27)),
            8 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(28), (byte)ConstantLookup.GetInt(29), (byte)ConstantLookup.GetInt(30)),
            9 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(31), (byte)ConstantLookup.GetInt(8), (byte)ConstantLookup.GetInt(32)),
            10 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(33), (byte)ConstantLookup.GetInt(34), (byte)ConstantLookup.GetInt(35)),
            11 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(33), (byte)ConstantLookup.GetInt(36), (byte)ConstantLookup.GetInt(23)),
            12 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(37), (byte)ConstantLookup.GetInt(38), (byte)ConstantLookup.GetInt(39)),
            13 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(40), (byte)ConstantLookup.GetInt(40), (byte)ConstantLookup.GetInt(40)),
            14 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(41), (byte)ConstantLookup.GetInt(41), (byte)ConstantLookup.GetInt(41)),
            15 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(42), (byte)ConstantLookup.GetInt(42), (byte)ConstantLookup.GetInt(42)),
            16 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(43), (byte)ConstantLookup.GetInt(44), (byte)ConstantLookup.GetInt(45)),
            17 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(32), (byte)ConstantLookup.GetInt(46), (byte)ConstantLookup.GetInt(47)),
            18 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(48), (byte)ConstantLookup.GetInt(49), (byte)ConstantLookup.GetInt(50)),
            19 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(51), (byte)ConstantLookup.GetInt(52), (byte)ConstantLookup.GetInt(3)),
            20 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(53), (byte)ConstantLookup.GetInt(15), (byte)ConstantLookup.GetInt(54)),
            21 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(55), (byte)ConstantLookup.GetInt(56), (byte)ConstantLookup.GetInt(57)),
            22 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(58), (byte)ConstantLookup.GetInt(59), (byte)ConstantLookup.GetInt(60)),
            23 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(61), (byte)ConstantLookup.GetInt(62), (byte)ConstantLookup.GetInt(63)),
            24 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(64), (byte)ConstantLookup.GetInt(65), (byte)ConstantLookup.GetInt(66)),
            25 => ColorHelper.RgbValuesToColor((byte)ConstantLookup.GetInt(67), (byte)ConstantLookup.GetInt(68), (byte)ConstantLookup.GetInt(37)),
            _ => throw new ArgumentOutOfRangeException(nameof(outlookColor), "Unknown Outlook color."),
        };
    }

    /// <summary>
    /// Only the first comma-separated category counts; it is trimmed and matched exactly, including
    /// case, against group display names. "Work, Travel" looks up "Work"; if no group is named
    /// "Work", or the string is null or empty, DefaultGroup is returned.
    /// </summary>
    public Group GetGroup(string? categories)
    {
        if (DefaultGroup == null)
            throw new Exception("DefaultGroup is null.");

        if (string.IsNullOrEmpty(categories))
            return DefaultGroup;

        var categoryName = categories.Split(',').First().Trim();

        // Category groups are added before the default group, so when a category has the same name
        // as the calendar, the category group is found first.
        var group = this.FirstOrDefault(a => a.DisplayName == categoryName);
        if (group == null)
            group = DefaultGroup;

        return group;
    }
}
