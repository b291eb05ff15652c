/*
 * Lays out asset cards in rows sized to the control's width and keeps a multi-selection driven by
 * plain, Ctrl and Shift clicks. LoadAssets wraps each asset in a SelectableAsset, restores any
 * still-present selection, rebuilds the rows and reports the selection. Card events bubble up to
 * handlers registered in the constructor: clicks update _selection and the per-item flags, while
 * favorite and open-folder requests are passed on as plain Action events. Resizing rebuilds the
 * rows only after a short pause.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DRANOTRA.Core.Models;

namespace DRANOTRA.Studio.Controls;

public partial class AssetGrid : UserControl
{
    /// <summary>
    /// Column count is the width divided by this, rounded down; 650 pixels gives 3 columns.
    /// </summary>
    private const double ColumnWidth = 200.0;

    public event Action<IReadOnlyList<Asset>>? SelectionChanged;
    public event Action<Asset>? FavoriteToggleRequested;
    public event Action<Asset>? OpenFolderRequested;

    private List<SelectableAsset> _items = new();
    private readonly ObservableCollection<List<SelectableAsset>> _rows = new();
    private readonly List<Asset> _selection = new();
    /// <summary>
    /// Start point for Shift-click ranges; set by plain and Ctrl clicks, cleared on reload.
    /// </summary>
    private Asset? _rangeAnchor;
    /// <summary>
    /// One-shot delay: each size change restarts it, so rows are rebuilt once, 150 ms after
    /// resizing stops.
    /// </summary>
    private readonly DispatcherTimer _resizeDebounceTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };

    public AssetGrid()
    {
        InitializeComponent();
        RowsControl.ItemsSource = _rows;

        // Handled here because card events bubble; one registration covers every card in the rows.
        AddHandler(AssetCard.CardClickedEvent, new EventHandler<AssetCardEventArgs>(Card_CardClicked));
        AddHandler(AssetCard.FavoriteToggleRequestedEvent, new EventHandler<AssetCardEventArgs>(Card_FavoriteToggleRequested));
        AddHandler(AssetCard.OpenFolderRequestedEvent, new EventHandler<AssetCardEventArgs>(Card_OpenFolderRequested));

        _resizeDebounceTimer.Tick += (_, _) =>
        {
            _resizeDebounceTimer.Stop();
            RebuildRows();
        };

        SizeChanged += (_, _) =>
        {
            _resizeDebounceTimer.Stop();
            _resizeDebounceTimer.Start();
        };

        // Stops a pending rebuild from firing after the control leaves the tree.
        Unloaded += (_, _) => _resizeDebounceTimer.Stop();
    }

    public void LoadAssets(IEnumerable<Asset> assets)
    {
        // Assets from the old selection that are also in the new list stay selected, matched with
        // List.Contains.
        List<Asset> previousSelection = _selection.ToList();
        _selection.Clear();
        _rangeAnchor = null;

        _items = assets.Select(a => new SelectableAsset(a)).ToList();

        if (previousSelection.Count > 0)
        {
            foreach (SelectableAsset item in _items)
            {
                if (previousSelection.Contains(item.Asset))
                {
                    item.IsSelected = true;
                    _selection.Add(item.Asset);
                }
            }
        }

        // Before layout ActualWidth is 0, giving a single column; the following SizeChanged
        // rebuilds with the real width.
        RebuildRows();
        RaiseSelectionChanged();
    }

    private void RebuildRows()
    {
        // For 650 pixels and 7 items: 3 columns, giving rows of 3, 3 and 1.
        int columns = Math.Max(1, (int)(ActualWidth / ColumnWidth));
        _rows.Clear();

        for (int i = 0; i < _items.Count; i += columns)
        {
            _rows.Add(_items.Skip(i).Take(columns).ToList());
        }
    }

    private void Card_CardClicked(object sender, AssetCardEventArgs e)
    {
        Asset asset = e.Asset;
        ModifierKeys mods = e.Modifiers;

        // Shift is checked first, so Shift+Ctrl selects a range; Shift without an anchor falls
        // through to the Ctrl or plain-click cases.
        if (mods.HasFlag(ModifierKeys.Shift) && _rangeAnchor is not null)
        {
            // The anchor is not moved, so successive Shift-clicks all measure from the same
            // starting card.
            SelectRange(_rangeAnchor, asset);
        }
        else if (mods.HasFlag(ModifierKeys.Control))
        {
            if (_selection.Contains(asset)) _selection.Remove(asset);
            else _selection.Add(asset);
            _rangeAnchor = asset;
        }
        else
        {
            _selection.Clear();
            _selection.Add(asset);
            _rangeAnchor = asset;
        }

        UpdateItemSelectionFlags();
        RaiseSelectionChanged();
    }

    private void SelectRange(Asset from, Asset to)
    {
        int fromIdx = _items.FindIndex(i => i.Asset == from);
        int toIdx = _items.FindIndex(i => i.Asset == to);
        _selection.Clear();
        // If either end is not in the current items, only the clicked asset is selected.
        if (fromIdx < 0 || toIdx < 0) { _selection.Add(to); return; }
        // Works in list order: anchor at index 5 and click at 2 selects items 2 through 5.
        int lo = Math.Min(fromIdx, toIdx), hi = Math.Max(fromIdx, toIdx);
        for (int i = lo; i <= hi; i++) _selection.Add(_items[i].Asset);
    }

    private void UpdateItemSelectionFlags()
    {
        foreach (SelectableAsset item in _items)
            item.IsSelected = _selection.Contains(item.Asset);
    }

    private void RaiseSelectionChanged()
    {
        // Subscribers get a copy, so later clicks do not change a list they already received.
        SelectionChanged?.Invoke(_selection.ToList());
    }

    private void Card_FavoriteToggleRequested(object sender, AssetCardEventArgs e)
    {
        FavoriteToggleRequested?.Invoke(e.Asset);
    }

    private void Card_OpenFolderRequested(object sender, AssetCardEventArgs e)
    {
        OpenFolderRequested?.Invoke(e.Asset);
    }

    /// <summary>
    /// Wraps an asset with a selection flag that notifies listeners, raising PropertyChanged only
    /// when the value actually changes.
    /// </summary>
    private class SelectableAsset : INotifyPropertyChanged
    {
        private bool _isSelected;

        public Asset Asset { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public SelectableAsset(Asset asset) { Asset = asset; }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
