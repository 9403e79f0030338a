using System.Windows;

// Тема по умолчанию (стиль ViewContentControl) лежит в Themes/Generic.xaml этой сборки.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
