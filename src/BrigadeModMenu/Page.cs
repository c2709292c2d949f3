using System;
using System.Collections.Generic;

namespace BrigadeModMenu;

/// <summary>
/// A menu page: its title and its entries in order, each a raw entry and its label.
/// </summary>
public class Page
{
    public Page(Func<string> title)
    {
        Title = title;
    }

    public Func<string> Title { get; }
    public List<(object Raw, Func<string> Label)> Entries { get; } = new List<(object Raw, Func<string> Label)>();

    public Page Entry(object raw, Func<string> label)
    {
        Entries.Add((raw, label));
        return this;
    }
}
