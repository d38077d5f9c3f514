using Avalonia.Controls;
using RadioCore;

namespace RT4DApp;

// SKELETON – to be written (issue 4)
public sealed partial class MainView : UserControl
{
    async Task ShowRadio(Rt4d.RadioState st) => throw new NotImplementedException();
    async Task UpdateRadio(Rt4d.RadioState cur, bool force, bool then) => throw new NotImplementedException();
}
