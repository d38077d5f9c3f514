using Avalonia.Controls;
using RadioCore;

namespace RT4DApp;

// SKELETON – to be written (issue 8)
public sealed partial class MainView : UserControl
{
    async Task MassMode() => throw new NotImplementedException();
}
