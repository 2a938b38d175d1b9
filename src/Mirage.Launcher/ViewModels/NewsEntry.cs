using System.Windows.Media;

namespace Mirage.Launcher.ViewModels;

/// <summary>One news item; its picture arrives after the text.</summary>
public sealed class NewsEntry : ObservableObject
{
    public string Title { get; init; } = "";
    public string DateLabel { get; init; } = "";
    public string Link { get; init; } = "";
    public bool IsNew { get; init; }

    ImageSource? _picture;
    public ImageSource? Picture { get => _picture; set => Set(ref _picture, value); }
}
