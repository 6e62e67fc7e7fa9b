/*
 * Writes the in-app manual out as a GitHub README, a standalone HTML page and a PDF, all built
 * from the same ManualContent.Sections list. WriteAll drives the export: it builds the Markdown
 * and HTML strings in memory, writes both, and then hands the PDF to ManualPdf. ManualPdf.Generate
 * calls back into BuildHtml, so the PDF uses the same markup and stylesheet as docs/manual.html.
 * The Markdown and HTML renderers walk the sections in the same order and switch on each block's
 * kind, so adding a BlockKind means extending both switches.
 */
using System.IO;
using System.Text;

namespace FuelMapTuner.Help;

/// <summary>
/// Renders the in-app manual to README.md + a self-contained docs/manual.html so
/// GitHub stays in sync with the program. Generated, not hand-maintained —
/// edit ManualContent.cs and re-export.
/// </summary>
public static class ManualExport
{
    public static void WriteAll(string repoDir)
    {
        // The UTF8Encoding(false) instances write UTF-8 without a byte-order mark, so the files
        // begin directly with text.
        File.WriteAllText(Path.Combine(repoDir, "README.md"), BuildReadme(), new UTF8Encoding(false));

        var docs = Path.Combine(repoDir, "docs");
        // The docs folder must exist before manual.html or the PDF is written there;
        // CreateDirectory does nothing if it already exists.
        Directory.CreateDirectory(docs);
        File.WriteAllText(Path.Combine(docs, "manual.html"), BuildHtml(), new UTF8Encoding(false));

        // Pre-make the PDF now so GitHub has a committed copy it can ACTUALLY RENDER
        // (it can't run JS to distill HTML to paper; it can only show a PDF inline).
        ManualPdf.Generate(Path.Combine(docs, "TortarixTunerToolkit-Manual.pdf"));
    }

    // ---------------- Markdown (README on GitHub) ----------------

    private static string BuildReadme()
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Tortarix Tuner Toolkit (FTT)");
        sb.AppendLine();
        sb.AppendLine("A configurable EFI data-analysis and fuel-map tuning application for Windows (.NET 8 / WPF). ");
        sb.AppendLine("Nothing about the ECU is hard-coded — axes, maps, channels, formulas, filters, and derived ");
        sb.AppendLine("channels are all defined by your configuration, so the same program adapts to any ECU and any ");
        sb.AppendLine("CSV log format.");
        sb.AppendLine();
        sb.AppendLine("> This README is generated from the in-app manual (Help → Instructions). Edit the manual in ");
        sb.AppendLine("> `FuelMapTuner/Help/ManualContent.cs` and regenerate with `dotnet run -- --export-docs .`.");
        sb.AppendLine();
        sb.AppendLine("## Building & running");
        sb.AppendLine();
        sb.AppendLine("1. Install the .NET 8 SDK (or Visual Studio 2022 with the \".NET desktop development\" workload).");
        sb.AppendLine("2. Open `FuelMapTuner.sln`.");
        sb.AppendLine("3. Build and run (F5), or `dotnet run --project FuelMapTuner`.");
        sb.AppendLine();
        sb.AppendLine("## Contents");
        sb.AppendLine();
        // Each contents link points at the anchor GitHub derives from the "## N. Title" heading
        // written below. Slug rebuilds that anchor, with "-" standing in for the ". " between
        // number and title. For example, "3" and "Math Channels" give "3-math-channels".
        foreach (var s in ManualContent.Sections)
            sb.AppendLine($"- [{s.Number}. {s.Title}](#{Slug(s.Number + "-" + s.Title)})");
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine();

        foreach (var s in ManualContent.Sections)
        {
            // This heading text has to stay in step with the contents slug above, or the links
            // stop landing on their sections.
            sb.AppendLine($"## {s.Number}. {s.Title}");
            sb.AppendLine();
            // Each block appends its own trailing blank line, so consecutive blocks render as
            // separate Markdown paragraphs and lists.
            foreach (var b in s.Blocks) AppendMarkdownBlock(sb, b);
        }

        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("## FuelTech `.ftml` / `.ftm` file-format notes");
        sb.AppendLine();
        sb.AppendLine("Reverse-engineering notes on FuelTech's native log/tune formats live in ");
        sb.AppendLine("[`docs/fueltech-file-formats.md`](docs/fueltech-file-formats.md). Not yet integrated into the app.");
        sb.AppendLine();
        return sb.ToString();
    }

    private static void AppendMarkdownBlock(StringBuilder sb, ManualBlock b)
    {
        // A kind with no case here writes nothing, so that block silently disappears from the
        // README.
        switch (b.Kind)
        {
            case BlockKind.Head:
                sb.AppendLine($"### {b.Text}");
                sb.AppendLine();
                break;
            case BlockKind.Para:
                // Block text goes out unescaped, so any Markdown syntax in the manual text is
                // rendered as Markdown.
                sb.AppendLine(b.Text);
                sb.AppendLine();
                break;
            case BlockKind.Bullets:
                // Items is non-null for Bullets and Steps blocks made by the ManualBlock factory
                // methods, which is why the null-forgiving operator is used.
                foreach (var it in b.Items!) sb.AppendLine($"- {it}");
                sb.AppendLine();
                break;
            case BlockKind.Steps:
                // Steps are numbered explicitly from 1 in item order.
                for (int i = 0; i < b.Items!.Count; i++) sb.AppendLine($"{i + 1}. {b.Items[i]}");
                sb.AppendLine();
                break;
            case BlockKind.Code:
                sb.AppendLine("```");
                sb.AppendLine(b.Text);
                sb.AppendLine("```");
                sb.AppendLine();
                break;
            case BlockKind.Note:
                sb.AppendLine($"> **Note:** {b.Text}");
                sb.AppendLine();
                break;
        }
    }

    /// <summary>
    /// Keeps letters and digits, turns spaces, hyphens and periods into hyphens, and drops every
    /// other character. Runs of hyphens are not collapsed: "A - B" becomes "a---b".
    /// </summary>
    private static string Slug(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in s.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            else if (ch is ' ' or '-' or '.') sb.Append('-');
        }
        // Trimming removes only hyphens at the ends, for example those left by a leading or
        // trailing space.
        return sb.ToString().Trim('-');
    }

    // ---------------- HTML (self-contained, theme-aware) ----------------

    public static string BuildHtml()
    {
        // This method is public because ManualPdf prints its output to PDF. A change to the markup
        // here therefore changes the PDF as well.
        var sb = new StringBuilder();
        sb.AppendLine("<!doctype html>");
        sb.AppendLine("<html lang=\"en\"><head><meta charset=\"utf-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        sb.AppendLine("<title>Tortarix Tuner Toolkit — Manual</title>");
        sb.AppendLine("<style>" + Css() + "</style></head><body>");

        sb.AppendLine("<header><h1>Tortarix Tuner Toolkit</h1><p class=\"tag\">User Manual</p></header>");

        sb.AppendLine("<nav class=\"toc\"><h2>Contents</h2><ol>");
        // The <ol> numbers the contents entries itself, so only the escaped title goes inside each
        // link.
        foreach (var s in ManualContent.Sections)
            sb.AppendLine($"<li><a href=\"#{s.Id}\">{Esc(s.Title)}</a></li>");
        sb.AppendLine("</ol></nav>");

        sb.AppendLine("<main>");
        foreach (var s in ManualContent.Sections)
        {
            // The section's id attribute uses the same Id as the contents href, which is what
            // makes the links work. Id is inserted without escaping.
            sb.AppendLine($"<section id=\"{s.Id}\"><h2>{s.Number}. {Esc(s.Title)}</h2>");
            foreach (var b in s.Blocks) AppendHtmlBlock(sb, b);
            sb.AppendLine("</section>");
        }
        sb.AppendLine("</main>");
        sb.AppendLine("<footer>Tortarix Tuner Toolkit — generated from the in-app manual.</footer>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Mirrors AppendMarkdownBlock kind for kind. Here every text passes through Esc, and
    /// &lt;pre&gt; keeps code line breaks intact.
    /// </summary>
    private static void AppendHtmlBlock(StringBuilder sb, ManualBlock b)
    {
        switch (b.Kind)
        {
            case BlockKind.Head:
                sb.AppendLine($"<h3>{Esc(b.Text)}</h3>");
                break;
            case BlockKind.Para:
                sb.AppendLine($"<p>{Esc(b.Text)}</p>");
                break;
            case BlockKind.Bullets:
                sb.AppendLine("<ul>");
                foreach (var it in b.Items!) sb.AppendLine($"<li>{Esc(it)}</li>");
                sb.AppendLine("</ul>");
                break;
            case BlockKind.Steps:
                sb.AppendLine("<ol>");
                foreach (var it in b.Items!) sb.AppendLine($"<li>{Esc(it)}</li>");
                sb.AppendLine("</ol>");
                break;
            case BlockKind.Code:
                sb.AppendLine($"<pre>{Esc(b.Text)}</pre>");
                break;
            case BlockKind.Note:
                sb.AppendLine($"<div class=\"note\">{Esc(b.Text)}</div>");
                break;
        }
    }

    // One CSS string used by BOTH the .html export AND the PDF (printed via Edge).
    private static string Css() =>
        ":root{--bg:#ffffff;--fg:#17171a;--dim:#5c5c66;--surface:#f4f4f7;--border:#d9d9e0;--accent:#1c7fd0;--code:#f0f2f6}" +
        "@media(prefers-color-scheme:dark){:root{--bg:#111114;--fg:#ededf0;--dim:#a0a0aa;--surface:#1b1b20;--border:#33333c;--accent:#e11b22;--code:#1b1b20}}" +
        "*{box-sizing:border-box}" +
        "html{scroll-behavior:smooth}" +
        "body{margin:0;background:var(--bg);color:var(--fg);font:16px/1.6 -apple-system,Segoe UI,Roboto,Arial,sans-serif;max-width:1080px;margin:0 auto;padding:0 24px 80px}" +
        "header{border-bottom:3px solid var(--accent);padding:34px 0 18px;margin-bottom:8px}" +
        "header h1{margin:0;font-size:34px;letter-spacing:.5px}" +
        "header .tag{margin:4px 0 0;color:var(--dim);font-size:16px}" +
        "nav.toc{background:var(--surface);border:1px solid var(--border);border-radius:8px;padding:14px 20px;margin:18px 0 30px}" +
        "nav.toc h2{margin:0 0 8px;font-size:15px;text-transform:uppercase;letter-spacing:1px;color:var(--dim)}" +
        "nav.toc ol{margin:0;padding-left:22px;columns:2;column-gap:34px}" +
        "nav.toc a{color:var(--accent);text-decoration:none}" +
        "nav.toc a:hover{text-decoration:underline}" +
        "section{margin:0 0 26px;padding-top:10px}" +
        "section h2{font-size:24px;border-bottom:1px solid var(--border);padding-bottom:6px}" +
        "h3{font-size:17px;margin:22px 0 6px}" +
        "p{margin:0 0 12px}" +
        "ul,ol{margin:0 0 14px;padding-left:24px}" +
        "li{margin:3px 0}" +
        "pre{background:var(--code);border:1px solid var(--border);border-radius:6px;padding:12px 14px;overflow-x:auto;font:13px/1.5 Consolas,Menlo,monospace;white-space:pre-wrap}" +
        "div.note{background:var(--surface);border-left:3px solid var(--accent);border-radius:4px;padding:10px 14px;margin:6px 0 14px}" +
        "footer{margin-top:40px;padding-top:16px;border-top:1px solid var(--border);color:var(--dim);font-size:13px}" +
        "@media print{" +
          "nav.toc{columns:1}a{color:inherit;text-decoration:none}" +
        "}";

    /// <summary>
    /// Only &amp;, &lt; and &gt; are replaced, which is enough for text inside elements. The
    /// ampersand is replaced first, so the &amp;lt; and &amp;gt; added afterwards are not escaped a
    /// second time.
    /// </summary>
    private static string Esc(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
