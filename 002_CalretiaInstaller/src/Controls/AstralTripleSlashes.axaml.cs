/*
 * Code-behind that builds the control by loading its paired markup of three slanted bars.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Calretia.Installer.Controls;

public sealed class AstralTripleSlashes : UserControl
{
    public AstralTripleSlashes()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading, leaving the control with no bars.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
