/*
 * Shows one asset as a clickable card with its name, category, distinct render engines, tags, a
 * favorite star and a thumbnail, and reports user actions upward as bubbling routed events.
 * Content comes in through SetAsset, called directly or by the AssetItem property. Selection comes
 * in through SetSelected, called directly or by IsCardSelected. Both store state in private fields
 * that the event handlers and the visual helpers read. Clicks, favorite requests and open-folder
 * requests are raised only after an asset has been set. The card never changes the asset itself,
 * so a container must act on the events and push new state back in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DRANOTRA.Core.Models;
using DRANOTRA.Studio.Localization;

namespace DRANOTRA.Studio.Controls;

/// <summary>
/// Carries the card's asset to handlers higher in the tree; only CardClicked fills Modifiers, so
/// favorite and open-folder requests always arrive with ModifierKeys.None.
/// </summary>
public class AssetCardEventArgs : RoutedEventArgs
{
    public Asset Asset { get; }
    public ModifierKeys Modifiers { get; }

    public AssetCardEventArgs(RoutedEvent routedEvent, Asset asset, ModifierKeys modifiers = ModifierKeys.None)
        : base(routedEvent)
    {
        Asset = asset;
        Modifiers = modifiers;
    }
}

public partial class AssetCard : UserControl
{
    /// <summary>
    /// All three events bubble, so one AddHandler on a container receives them from every card
    /// inside it without subscribing to each card.
    /// </summary>
    public static readonly RoutedEvent CardClickedEvent = EventManager.RegisterRoutedEvent(
        "CardClicked", RoutingStrategy.Bubble, typeof(EventHandler<AssetCardEventArgs>), typeof(AssetCard));

    public static readonly RoutedEvent FavoriteToggleRequestedEvent = EventManager.RegisterRoutedEvent(
        "FavoriteToggleRequested", RoutingStrategy.Bubble, typeof(EventHandler<AssetCardEventArgs>), typeof(AssetCard));

    public static readonly RoutedEvent OpenFolderRequestedEvent = EventManager.RegisterRoutedEvent(
        "OpenFolderRequested", RoutingStrategy.Bubble, typeof(EventHandler<AssetCardEventArgs>), typeof(AssetCard));

    /// <summary>
    /// Changing this runs OnAssetItemChanged, which fills the card; setting it to null leaves the
    /// previous asset displayed, because the callback acts only on a non-null Asset.
    /// </summary>
    public static readonly DependencyProperty AssetItemProperty = DependencyProperty.Register(
        nameof(AssetItem),
        typeof(Asset),
        typeof(AssetCard),
        new PropertyMetadata(null, OnAssetItemChanged));

    /// <summary>
    /// Changing this routes through SetSelected, so bound and direct selection share the same field
    /// and visuals.
    /// </summary>
    public static readonly DependencyProperty IsCardSelectedProperty = DependencyProperty.Register(
        nameof(IsCardSelected),
        typeof(bool),
        typeof(AssetCard),
        new PropertyMetadata(false, OnIsCardSelectedChanged));

    /// <summary>
    /// Read by every event raiser and by UpdateFavoriteVisual; assigned only in SetAsset, so it
    /// stays null until content is given.
    /// </summary>
    private Asset? _asset;
    private bool _isSelected;

    public Asset? Asset => _asset;

    public AssetCard()
    {
        InitializeComponent();

        Cursor = Cursors.Hand;
        MouseLeftButtonUp += AssetCard_MouseLeftButtonUp;
        MouseEnter += AssetCard_MouseEnter;
        MouseLeave += AssetCard_MouseLeave;
        // Applies the unselected border and background before any asset or selection is set.
        UpdateVisualState();
    }

    public Asset? AssetItem
    {
        get => (Asset?)GetValue(AssetItemProperty);
        set => SetValue(AssetItemProperty, value);
    }

    public bool IsCardSelected
    {
        get => (bool)GetValue(IsCardSelectedProperty);
        set => SetValue(IsCardSelectedProperty, value);
    }

    public event EventHandler<AssetCardEventArgs>? CardClicked
    {
        add => AddHandler(CardClickedEvent, value);
        remove => RemoveHandler(CardClickedEvent, value);
    }

    public event EventHandler<AssetCardEventArgs>? FavoriteToggleRequested
    {
        add => AddHandler(FavoriteToggleRequestedEvent, value);
        remove => RemoveHandler(FavoriteToggleRequestedEvent, value);
    }

    public event EventHandler<AssetCardEventArgs>? OpenFolderRequested
    {
        add => AddHandler(OpenFolderRequestedEvent, value);
        remove => RemoveHandler(OpenFolderRequestedEvent, value);
    }

    private static void OnAssetItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AssetCard card && e.NewValue is Asset asset)
        {
            card.SetAsset(asset);
        }
    }

    private static void OnIsCardSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AssetCard card)
        {
            card.SetSelected((bool)e.NewValue);
        }
    }

    public void SetAsset(Asset asset)
    {
        _asset = asset;

        AssetNameText.Text = asset.Name;
        AssetCategoryText.Text = asset.Category;
        AssetEnginesText.Text = GetEnginesText(asset);

        // Tags are joined with a middle dot, for example "wood" and "oak" become "wood · oak";
        // with no tags the line is collapsed so it takes no space.
        AssetTagsText.Text = asset.Metadata.Tags.Count > 0
            ? string.Join(" · ", asset.Metadata.Tags)
            : string.Empty;
        AssetTagsText.Visibility = asset.Metadata.Tags.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        UpdateFavoriteVisual();
        LoadThumbnail(asset);
    }

    public void SetSelected(bool selected)
    {
        _isSelected = selected;
        UpdateVisualState();
    }

    private void AssetCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_asset is not null)
        {
            // Keyboard.Modifiers is read at button release, so a Ctrl- or Shift-click reaches the
            // container with those keys for multi-selection.
            RaiseEvent(new AssetCardEventArgs(CardClickedEvent, _asset, Keyboard.Modifiers));
        }
    }

    private void FavoriteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_asset is not null)
        {
            // Only a request: IsFavorite is not flipped here, and the star changes only when
            // SetAsset runs again with the updated asset.
            RaiseEvent(new AssetCardEventArgs(FavoriteToggleRequestedEvent, _asset));
        }
    }

    private void FavoriteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_asset is not null)
        {
            RaiseEvent(new AssetCardEventArgs(FavoriteToggleRequestedEvent, _asset));
        }
    }

    private void OpenFolderMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_asset is not null)
        {
            RaiseEvent(new AssetCardEventArgs(OpenFolderRequestedEvent, _asset));
        }
    }

    private void UpdateFavoriteVisual()
    {
        if (_asset is null)
        {
            return;
        }

        FavoriteButton.Content = _asset.IsFavorite ? "★" : "☆";
        FavoriteButton.Foreground = _asset.IsFavorite
            ? GetBrush("DranotraAccentBrush")
            : GetBrush("DranotraTextSecondaryBrush");

        // The menu text switches between the remove and add labels so it always describes the
        // action a click would request.
        FavoriteMenuItem.Header = LocalizationManager.Get(_asset.IsFavorite ? "CARD_RemoverFavoritos" : "CARD_Favoritar");
    }

    private void AssetCard_MouseEnter(object sender, MouseEventArgs e)
    {
        // Selected cards keep their thicker selected border; only unselected cards get the 2-pixel
        // accent hover, which sits between the normal 1 and the selected 3.
        if (!_isSelected)
        {
            CardBorder.BorderBrush = GetBrush("DranotraAccentBrush");
            CardBorder.BorderThickness = new Thickness(2);
        }
    }

    private void AssetCard_MouseLeave(object sender, MouseEventArgs e)
    {
        // Rebuilding from _isSelected undoes the hover look whether or not the card was selected
        // meanwhile.
        UpdateVisualState();
    }

    private void UpdateVisualState()
    {
        // Reset on every call so a card that was selected loses its tinted background when
        // deselected.
        CardBorder.Background = GetBrush("DranotraSurfaceLightBrush");

        if (_isSelected)
        {
            CardBorder.BorderBrush = GetBrush("DranotraAccentBrush");
            CardBorder.BorderThickness = new Thickness(3);
            // The selected tint is a fixed color rather than a theme resource.
            CardBorder.Background = new SolidColorBrush(Color.FromRgb(43, 48, 32));
            return;
        }

        CardBorder.BorderBrush = GetBrush("DranotraBorderBrush");
        CardBorder.BorderThickness = new Thickness(1);
    }

    private Brush GetBrush(string resourceKey)
    {
        // A missing resource key falls back to a transparent brush instead of leaving the property
        // null.
        return (Brush)(Application.Current.TryFindResource(resourceKey) ?? Brushes.Transparent);
    }

    private static string GetEnginesText(Asset asset)
    {
        // For file engines "Beta", "Unknown", "Alpha", "Beta", blanks and "Unknown" are dropped
        // and duplicates removed, then the rest are sorted, giving "Alpha  •  Beta".
        IEnumerable<string> engines = asset.Files
            .Select(f => f.RenderEngine)
            .Where(e => !string.IsNullOrWhiteSpace(e) && e != "Unknown")
            .Distinct()
            .OrderBy(e => e);

        string joined = string.Join("  •  ", engines);
        // With no usable engine the localized "engine not identified" text is shown instead of an
        // empty line.
        return string.IsNullOrWhiteSpace(joined) ? LocalizationManager.Get("CARD_EngineNaoIdentificada") : joined;
    }

    private void LoadThumbnail(Asset asset)
    {
        if (string.IsNullOrWhiteSpace(asset.Metadata.ThumbnailPath))
        {
            PreviewImage.Visibility = Visibility.Collapsed;
            NoPreviewText.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            BitmapImage image = new();
            image.BeginInit();
            // The path must form an absolute URI; a relative path throws here and lands in the
            // catch below.
            image.UriSource = new Uri(asset.Metadata.ThumbnailPath);
            // OnLoad reads the whole file during EndInit, so the file is not held open afterward
            // and decoding errors surface inside this try.
            image.CacheOption = BitmapCacheOption.OnLoad;
            // Decodes to 220 pixels wide with height scaled in proportion, keeping memory small
            // for large source images.
            image.DecodePixelWidth = 220;
            image.EndInit();

            PreviewImage.Source = image;
            PreviewImage.Visibility = Visibility.Visible;
            NoPreviewText.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // Any failure, such as a missing or unreadable file, shows the no-preview placeholder
            // instead of a broken image.
            PreviewImage.Visibility = Visibility.Collapsed;
            NoPreviewText.Visibility = Visibility.Visible;
        }
    }
}
