using System.Windows;

// Default control styles (Themes/Generic.xaml) come from this assembly; there are no per-theme dictionaries.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
