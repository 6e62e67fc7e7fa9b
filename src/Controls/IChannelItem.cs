namespace FuelMapTuner.Controls;

/// <summary>A list item that stands for a channel; Token is the name the channel hover looks up.</summary>
public interface IChannelItem
{
    string Token { get; }
}
