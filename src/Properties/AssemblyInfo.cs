using System.Windows;

// Generic theme dictionary (Themes/Generic.xaml) holds the views of the ribbon items.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
