using System.Text.Json;
using FuelMapTuner.Automation;
using FuelMapTuner.Help;
using FuelMapTuner.Models;
using Xunit;

namespace FuelMapTuner.Tests;

// The public calls the AI bridge program makes outside the pipe: get_capabilities
// (CapabilityMap.Build) and search_manual / how_do_i (ManualSearch).
public class AutomationTests
{
    [Fact]
    public void Capabilities_ListEveryTimeChannelKindAndCellFilterKind()
    {
        var json = JsonSerializer.Serialize(CapabilityMap.Build());

        foreach (var name in Enum.GetNames<TimeChannelKind>().Concat(Enum.GetNames<CellFilterKind>()))
            Assert.Contains($"\"{name}\"", json);
    }

    [Fact]
    public void ManualSearch_FindsTheSectionHoldingAPhrase()
    {
        var hit = ManualSearch.Search("display transform")[0].Section;

        Assert.Contains("display transform", hit.SearchText, StringComparison.OrdinalIgnoreCase);
        Assert.Contains($"(id: {hit.Id})", ManualSearch.HowDoI("how do I set a display transform"));
    }
}
