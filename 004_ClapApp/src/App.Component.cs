using Microsoft.UI.Xaml.Markup;

namespace Clap.App;

/// <summary>
/// The half of <see cref="App"/> that the XAML compiler generates from App.xaml (App.g.i.cs and
/// XamlTypeInfo.g.cs); that compiler cannot run on every build machine, so it is written here.
/// App.xaml declares no resources, so loading it adds nothing and InitializeComponent only marks
/// it loaded; types are looked up through WinUI's own controls provider, as the generated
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
    }

    public IXamlType GetXamlType(Type type) => Provider.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => Provider.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => Provider.GetXmlnsDefinitions();
}
