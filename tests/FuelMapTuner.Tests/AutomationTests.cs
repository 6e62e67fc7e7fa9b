/*
 * Holds three xUnit facts. The capability JSON must name every member of two enums. The manual
 * search must return a section whose searchable text holds the phrase and whose id the how-do-I
 * answer quotes. The Gemini setup must refuse a missing exe, then merge the bridge into an
 * existing settings file and write a workspace note.
 */
using System.Text.Json;
using FuelMapTuner.Automation;
using FuelMapTuner.Help;
using FuelMapTuner.Models;
using FuelMapTuner.Services;
using Xunit;

namespace FuelMapTuner.Tests;

// The public calls the AI bridge program makes outside the pipe: get_capabilities
// (CapabilityMap.Build) and search_manual / how_do_i (ManualSearch); and Tools ▸ Connect AI,
// which writes the bridge into an AI client's settings.
public class AutomationTests
{
    [Fact]
    public void Capabilities_ListEveryTimeChannelKindAndCellFilterKind()
    {
        // Searching the serialized text for each quoted name checks only that the name appears as
        // a JSON string somewhere, not under which key.
        var json = JsonSerializer.Serialize(CapabilityMap.Build());

        foreach (var name in Enum.GetNames<TimeChannelKind>().Concat(Enum.GetNames<CellFilterKind>()))
            Assert.Contains($"\"{name}\"", json);
    }

    [Fact]
    public void ManualSearch_FindsTheSectionHoldingAPhrase()
    {
        // Indexing [0] assumes at least one hit; an empty result throws instead of failing an
        // assertion.
        var hit = ManualSearch.Search("display transform")[0].Section;

        Assert.Contains("display transform", hit.SearchText, StringComparison.OrdinalIgnoreCase);
        Assert.Contains($"(id: {hit.Id})", ManualSearch.HowDoI("how do I set a display transform"));
    }

    [Fact]
    public void ConnectAi_Gemini_AddsTheBridgeKeepsOtherServersAndWritesTheWorkspace()
    {
        // The finally block deletes the whole temp tree even when an assertion fails.
        var dir = Directory.CreateTempSubdirectory("ftt-gemini");
        try
        {
            var exe = Path.Combine(dir.FullName, "FttMcp.exe");
            File.WriteAllText(exe, "");
            var settings = Path.Combine(dir.FullName, "settings.json");
            // The trailing comma makes this input non-strict JSON, so the setup must read lenient
            // settings; the default JsonDocument.Parse below rejects trailing commas, so the file
            // it writes must be strict.
            File.WriteAllText(settings, "{ \"mcpServers\": { \"other\": { \"command\": \"x\" } }, }");
            var workspace = Path.Combine(dir.FullName, "ws");

            // The call with an exe path that doesn't exist must report failure before the real exe
            // is configured.
            Assert.False(AiConnectionSetup.ConfigureGemini(Path.Combine(dir.FullName, "missing.exe"), settings, workspace).Ok);
            Assert.True(AiConnectionSetup.ConfigureGemini(exe, settings, workspace).Ok);

            var servers = JsonDocument.Parse(File.ReadAllText(settings)).RootElement.GetProperty("mcpServers");
            Assert.True(servers.TryGetProperty("other", out _));
            Assert.Equal("--gemini", servers.GetProperty(AiConnectionSetup.ServerKey).GetProperty("args")[0].GetString());
            Assert.True(File.Exists(Path.Combine(workspace, "GEMINI.md")));
        }
        finally { dir.Delete(true); }
    }
}
