using Avalonia.Controls;
using RadioCore;

namespace RT4DApp;

// SKELETON – to be written (issue 5)
public sealed partial class MainView : UserControl
{
    async Task AnalogFlow(AnalogRadio radio, byte[] img, string port) => throw new NotImplementedException();
    Control ChannelTable(List<AChannel> channels, Dictionary<string, string> descriptions, bool shown) => new TextBlock();
    Control BuildUv82SettingsTable() => new TextBlock();
}
