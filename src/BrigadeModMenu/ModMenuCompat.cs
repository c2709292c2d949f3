/*
 * Adds MelonLoader preference support to menu pages. Entry passes one entry's Raw value to the
 * page and uses its DisplayName as the default label. Category hides the category by Identifier,
 * then adds each entry that isn't hidden. Both return the page for chaining and do nothing on null
 * input.
 */
using System;
using MelonLoader;

namespace BrigadeModMenu;

/// <summary>
/// Lets a menu page take MelonLoader preference entries and categories.
/// </summary>
public static class ModMenuCompat
{
    public static Page Entry(this Page page, MelonPreferences_Entry entry, Func<string> label = null)
    {
        if (entry != null)
        {
            return page.Entry(entry.Raw, label ?? (() => entry.DisplayName));
        }
        return page;
    }

    public static Page Category(this Page page, MelonPreferences_Category category)
    {
        if (category == null)
        {
            return page;
        }
        Menu.HideCategory(category.Identifier);
        foreach (MelonPreferences_Entry entry in category.Entries)
        {
            if (entry != null && !entry.IsHidden)
            {
                page.Entry(entry.Raw, () => entry.DisplayName);
            }
        }
        return page;
    }
}
