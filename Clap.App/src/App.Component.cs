using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace Clap.App;

/// <summary>
/// The half of <see cref="App"/> that the XAML compiler generates from App.xaml (App.g.i.cs and
/// XamlTypeInfo.g.cs); that compiler cannot run on every build machine, so it is written here.
/// InitializeComponent merges the resources that the code reads by key: WinUI's control styles and
/// brushes (XamlControlsResources) and the flat menu-row button style of the flyout, gallery and
/// shortcut recorder. Types are looked up through WinUI's own controls provider, as the generated
/// provider does for a project with no XAML types of its own.
/// </summary>
public partial class App : IXamlMetadataProvider
{
    private bool _contentLoaded;
    private Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider? _provider;

    private Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider Provider => _provider ??= new();

    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Resources.MergedDictionaries.Add(new Microsoft.UI.Xaml.Controls.XamlControlsResources());
        var menuRow = new Style(typeof(Microsoft.UI.Xaml.Controls.Button));
        menuRow.Setters.Add(new Setter(Microsoft.UI.Xaml.Controls.Control.BackgroundProperty, new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent)));
        menuRow.Setters.Add(new Setter(Microsoft.UI.Xaml.Controls.Control.BorderThicknessProperty, new Thickness(0)));
        menuRow.Setters.Add(new Setter(Microsoft.UI.Xaml.Controls.Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        menuRow.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        Resources["MenuRowButtonStyle"] = menuRow;
    }

    public IXamlType GetXamlType(Type type) => Provider.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => Provider.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => Provider.GetXmlnsDefinitions();
}
