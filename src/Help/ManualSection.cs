namespace FuelMapTuner.Help;

/// <summary>
/// How one block is drawn in the instructions view, and in the exported document.
/// Shared so the in-app manual and the generated README.md/docs/manual.html can
/// never drift apart.
/// </summary>
public sealed class ManualBlock
{
    public BlockKind Kind { get; init; }              // Head, Code, Para, Bullets, Steps, Note
    public string Text { get; init; } = "";            // heading / paragraph / code text / note
    public IReadOnlyList<string>? Items { get; init; } // bullets / steps

    /// <summary>
    /// Everything this block says, for search: its items when it has them, otherwise its text.
    /// </summary>
    public string SearchText => Items == null ? Text : string.Join(" ", Items);

    public static ManualBlock Head(string t)    => new() { Kind = BlockKind.Head, Text = t };
    public static ManualBlock Para(string t)    => new() { Kind = BlockKind.Para, Text = t };
    /// <summary>
    /// The params array becomes the Items list as is.
    /// </summary>
    public static ManualBlock Bullets(params string[] items) => new() { Kind = BlockKind.Bullets, Items = items };
    public static ManualBlock Steps(params string[] items)   => new() { Kind = BlockKind.Steps,   Items = items };
    public static ManualBlock Code(string t)    => new() { Kind = BlockKind.Code, Text = t };
    public static ManualBlock Note(string t)    => new() { Kind = BlockKind.Note, Text = t };
}

public sealed class ManualSection
{
    public string Id { get; init; } = "";
    public string Number { get; init; } = "";          // "1", "2" … blank for unnumbered
    public string Title { get; init; } = "";
    public List<ManualBlock> Blocks { get; init; } = new();

    /// <summary>
    /// Two spaces follow the number. A blank Number shows the bare title.
    /// </summary>
    public string DisplayTitle =>
        string.IsNullOrEmpty(Number) ? Title : $"{Number}.  {Title}";

    /// <summary>
    /// The whole section as one string — title plus every block's text. This is the
    /// thing that gets searched.
    /// </summary>
    public string SearchText => Title + " " + string.Join(" ", Blocks.Select(b => b.SearchText));

    /// <summary>
    /// An empty or whitespace query matches every section. Otherwise this is a case-insensitive
    /// substring test over title and body together.
    /// </summary>
    public bool Matches(string query) =>
        string.IsNullOrWhiteSpace(query) || SearchText.Contains(query, StringComparison.OrdinalIgnoreCase);
}
