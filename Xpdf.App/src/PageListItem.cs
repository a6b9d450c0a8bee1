using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace Xpdf.App;

/// <summary>Page navigator list item. Carries only pageNumber at creation; thumbnail and state arrive asynchronously.</summary>
public sealed class PageListItem : INotifyPropertyChanged
{
    private ImageSource? _thumbnail;
    private bool _isDeleted;
    private bool _thumbnailFailed;

    public PageListItem(int pageNumber)
    {
        PageNumber = pageNumber;
    }

    public int PageNumber { get; }

    /// <summary>Whether this page has already been requested for thumbnail rendering (internal flag to prevent duplicate requests even when placeholder is not yet assigned).</summary>
    public bool ThumbnailRequested { get; set; }

    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        set
        {
            // Reference comparison, so assigning the same ImageSource again raises nothing, while
            // a different but equal image still notifies.
            if (ReferenceEquals(_thumbnail, value)) return;
            _thumbnail = value;
            Raise(nameof(Thumbnail));
            // StateText, StateVisibility and ThumbnailOpacity are computed from the backing
            // fields, so each setter must re-raise them or bound views keep stale values.
            RaiseStateChanged();
        }
    }

    public bool IsDeleted
    {
        get => _isDeleted;
        set
        {
            if (_isDeleted == value) return;
            _isDeleted = value;
            Raise(nameof(IsDeleted));
            RaiseStateChanged();
        }
    }

    public bool ThumbnailFailed
    {
        get => _thumbnailFailed;
        set
        {
            if (_thumbnailFailed == value) return;
            _thumbnailFailed = value;
            Raise(nameof(ThumbnailFailed));
            RaiseStateChanged();
        }
    }

    /// <summary>Indicator text: deletion pending / no preview / loading.</summary>
    public string StateText
    {
        get
        {
            // Deletion takes precedence over failure, and failure over loading, so a deleted page
            // whose preview failed reads as pending deletion.
            if (_isDeleted) return "삭제 예정";
            if (_thumbnailFailed) return "미리보기 없음";
            // Returned whenever neither flag is set, even after a thumbnail arrives;
            // StateVisibility hides it in that case.
            return "불러오는 중…";
        }
    }

    /// <summary>Visibility of indicator — collapsed only when a thumbnail is shown and the page is neither deleted nor failed, visible otherwise.</summary>
    public Visibility StateVisibility
        => (!_isDeleted && !_thumbnailFailed && _thumbnail is not null) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>0.3 opacity for deleted pages (thumbnail preview remains).</summary>
    public double ThumbnailOpacity => _isDeleted ? 0.3 : 1.0;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised after the setter's own property, so handlers already see the new field value.
    /// </summary>
    private void RaiseStateChanged()
    {
        Raise(nameof(StateText));
        Raise(nameof(StateVisibility));
        Raise(nameof(ThumbnailOpacity));
    }

    private void Raise(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
