// Compile-check only: Uno generates this provider for its own app heads, which this check is not;
// App.xaml's generated code names it. It answers no types and never ships.
namespace UnderFTP.App;

internal sealed class BindableMetadataProvider : Uno.UI.DataBinding.IBindableMetadataProvider
{
    public Uno.UI.DataBinding.IBindableType? GetBindableTypeByFullName(string fullName) => null;
    public Uno.UI.DataBinding.IBindableType? GetBindableTypeByType(Type type) => null;
}
