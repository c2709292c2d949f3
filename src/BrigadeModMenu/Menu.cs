/*
 * Keeps the pages that mods add, in the order they were added. Each read of Pages also builds
 * fresh pages from the preferences categories: one per category that is neither hidden itself nor
 * named through HideCategory, holding that category's visible entries.
 */
using System;
using System.Collections.Generic;
using MelonLoader;

namespace BrigadeModMenu;

/// <summary>
/// The menu's pages: those that mods add, then one for each preferences category that no page
/// has taken.
/// </summary>
public static class Menu
{
    private static readonly List<Page> _added = new List<Page>();
    /// <summary>
    /// Holds identifiers from HideCategory. A repeated identifier is stored once.
    /// </summary>
    private static readonly HashSet<string> _hidden = new HashSet<string>();

    public static Page AddPage(Func<string> title)
    {
        var page = new Page(title);
        _added.Add(page);
        return page;
    }

    public static void HideCategory(string identifier)
    {
        _hidden.Add(identifier);
    }

    public static List<Page> Pages
    {
        get
        {
            // Copies the added pages, so editing the returned list leaves _added unchanged.
            // Category pages are rebuilt on every read.
            var pages = new List<Page>(_added);
            foreach (MelonPreferences_Category category in MelonPreferences.Categories)
            {
                if (category.IsHidden || _hidden.Contains(category.Identifier))
                {
                    continue;
                }
                var page = new Page(() => category.DisplayName);
                foreach (MelonPreferences_Entry entry in category.Entries)
                {
                    if (!entry.IsHidden)
                    {
                        page.Entry(entry);
                    }
                }
                pages.Add(page);
            }
            return pages;
        }
    }
}
