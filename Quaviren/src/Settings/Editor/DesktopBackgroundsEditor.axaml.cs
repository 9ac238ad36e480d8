using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Compze.Contracts;
using Quaviren.Appearance;
using Quaviren.Desktops;
using Quaviren.Desktops.Backgrounds;
using Quaviren.Desktops.Backgrounds.Wallpapers;
using Quaviren.Desktops.Grid;
using Quaviren.Desktops.Grid.Configuration;

namespace Quaviren.Settings.Editor
{
    /// <summary>
    ///     The desktop backgrounds page: what every desktop shows, how a picture fits, the
    ///     solid colour, and each desktop's own wallpaper and name.
    /// </summary>
    public partial class DesktopBackgroundsEditor : UserControl
    {
        /// <summary>
        ///     The image types offered by the wallpaper picker.
        /// </summary>
        private static readonly FilePickerFileType ImageFileFilter = new("Image files")
        {
            Patterns = new[] {"*.jpg", "*.jpeg", "*.jpe", "*.jfif", "*.png", "*.bmp", "*.dib", "*.gif", "*.tif", "*.tiff", "*.heic", "*.heif", "*.avif"}
        };

        private static readonly Colour[] PaletteColours =
        [
            new Colour(0, 0, 0, 255),
            new Colour(45, 45, 48, 255),
            new Colour(96, 96, 96, 255),
            new Colour(0, 120, 215, 255),
            new Colour(0, 153, 188, 255),
            new Colour(16, 137, 62, 255),
            new Colour(202, 80, 16, 255),
            new Colour(196, 43, 28, 255),
            new Colour(140, 40, 160, 255),
            new Colour(227, 90, 160, 255),
            new Colour(255, 185, 0, 255),
            new Colour(255, 255, 255, 255),
        ];

        /// <summary>
        /// Defaults to 1 so the preview grid has a usable column count before the constructor
        /// copies the grid's real width.
        /// </summary>
        public static readonly StyledProperty<int> ColumnsProperty =
            AvaloniaProperty.Register<DesktopBackgroundsEditor, int>(nameof(Columns), 1);

        private readonly DesktopGrid _desktops;

        private BackgroundMode _mode;

        public DesktopBackgroundsEditor(DesktopGrid desktops, bool manageBackgrounds)
        {
            InitializeComponent();
            _desktops = desktops;

            // The configured machine background wins; without one the page opens on what
            // Windows currently shows.
            var configuredMachineBackground = desktops.ConfiguredMachineBackground;
            _mode = configuredMachineBackground?.Mode ?? desktops.CurrentBackgroundMode;
            _fit = configuredMachineBackground?.Fit ?? desktops.CurrentBackgroundFit;
            _colour = configuredMachineBackground?.Colour ?? desktops.CurrentBackgroundColour;

            // Set directly because LoadManageBackgrounds below suppresses the change handler, so
            // the property would otherwise keep its default.
            QuavirenManagesDesktopBackgrounds = manageBackgrounds;
            Columns = desktops.Shape.Cols;

            // The order matters. The combo boxes must be filled before LoadMode and LoadFit can
            // select an item in them. Previews are built after the mode, fit and colour are known,
            // because LoadMode does not render them.
            BuildColourPalette();
            BuildModeItems();
            BuildFitItems();
            LoadMode();
            LoadFit();
            BuildPreviews();
            LoadManageBackgrounds(manageBackgrounds);
        }

        private WallpaperFit _fit;
        private Colour _colour;

        /// <summary>
        ///     Whether the app manages the desktop wallpapers, as chosen on this page.
        /// </summary>
        public bool QuavirenManagesDesktopBackgrounds { get; private set; }

        /// <summary>
        ///     The desktops as edited here, in grid order, with their names trimmed.
        /// </summary>
        internal IReadOnlyList<ConfiguredDesktop> WorkingConfiguration() =>
            Previews.Select(it => new ConfiguredDesktop(it.Name.Trim(), it.Wallpaper)).ToList();

        /// <summary>
        ///     The machine-wide background as edited here, or null while the mode is one this
        ///     page cannot set.
        /// </summary>
        internal ConfiguredMachineBackground WorkingMachineBackground() =>
            _mode is BackgroundMode.SolidColour or BackgroundMode.Picture
                ? new ConfiguredMachineBackground(_mode, _fit, _colour)
                : null;

        /// <summary>
        ///     Desktops per row, mirrored from the grid being configured so the preview paints in
        ///     the arrangement the user will see rather than as one strip.
        /// </summary>
        public int Columns
        {
            get => GetValue(ColumnsProperty);
            set => SetValue(ColumnsProperty, value);
        }

        /// <summary>
        /// Null until BuildPreviews runs, so until then RenderPreviews and SetAll have nothing to
        /// walk over.
        /// </summary>
        private IEnumerable<DesktopBackgroundPreview> Previews => PreviewItems.ItemsSource?.OfType<DesktopBackgroundPreview>() ?? [];

        /// <summary>
        /// Only valid once the editor sits inside a Window. Before that, or under another kind of
        /// top level, the assertion or the cast fails.
        /// </summary>
        private Window HostWindow => (Window) TopLevel.GetTopLevel(this)._assert().NotNull();

        /// <summary>
        ///     Modes that cannot be switched into are still listed, greyed out, so that choosing
        ///     one can explain why.
        /// </summary>
        private void BuildModeItems()
        {
            AddMode(BackgroundMode.Picture, "Picture", true);
            AddMode(BackgroundMode.SolidColour, "Solid colour", true);
            AddMode(BackgroundMode.Spotlight, "Windows Spotlight", false);
            AddMode(BackgroundMode.Slideshow, "Slideshow", false);
        }

        private void AddMode(BackgroundMode mode, string label, bool settable)
        {
            var item = new ComboBoxItem {Content = label, Tag = mode};
            // The grey is only a hint. The item can still be chosen, and Mode_Changed turns that
            // choice into an explanation.
            if (!settable)
                item.Foreground = Brushes.Gray;
            ModeBox.Items.Add(item);
        }

        private void BuildFitItems()
        {
            AddFit(WallpaperFit.Fill, "Fill");
            AddFit(WallpaperFit.Fit, "Fit");
            AddFit(WallpaperFit.Stretch, "Stretch");
            AddFit(WallpaperFit.Tile, "Tile");
            AddFit(WallpaperFit.Center, "Center");
            AddFit(WallpaperFit.Span, "Span");
        }

        private void AddFit(WallpaperFit fit, string label) => FitBox.Items.Add(new ComboBoxItem {Content = label, Tag = fit});

        private bool _loadingMode;
        private bool _loadingFit;
        private bool _loadingManageBox;

        private void LoadMode()
        {
            _loadingMode = true;
            try
            {
                // If no item carries this mode, the selection is left as it was. The note is still
                // updated, and for an unlisted mode it is empty.
                SelectMode(_mode);
                AdaptTo(_mode);
            }
            finally
            {
                _loadingMode = false;
            }
        }

        private void SelectMode(BackgroundMode mode)
        {
            foreach (var item in ModeBox.Items.OfType<ComboBoxItem>())
                if (item.Tag is BackgroundMode {} itemMode && itemMode == mode)
                {
                    ModeBox.SelectedItem = item;
                    return;
                }
        }

        /// <summary>
        ///     The picture actions show only for a picture and the colour palette only for a
        ///     solid colour; the note explains the mode.
        /// </summary>
        private void AdaptTo(BackgroundMode mode)
        {
            PictureActions.IsVisible = mode == BackgroundMode.Picture;
            ColourPalette.IsVisible = mode == BackgroundMode.SolidColour;
            ModeNote.Text = mode switch
            {
                BackgroundMode.Picture => "Each desktop shows its own wallpaper.",
                BackgroundMode.SolidColour => "Every desktop shows one solid colour — pick it below.",
                BackgroundMode.Spotlight => "Windows shows the same rotating photo on every desktop. Switch to Picture to give each desktop its own wallpaper (Windows Spotlight can't be turned back on from here).",
                BackgroundMode.Slideshow => "A slideshow runs on every desktop (it bugs out when you switch). Switch to Picture to give each desktop its own wallpaper.",
                _ => "",
            };
        }

        private async void Mode_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Selections made by LoadMode or ExplainCannotSwitchInto are ignored, so the page's
            // own updates never count as a user choice.
            if (_loadingMode || ModeBox.SelectedItem is not ComboBoxItem {Tag: BackgroundMode mode})
                return;

            // An unsupported choice never reaches _mode, so the mode saved by
            // WorkingMachineBackground stays the last settable one.
            if (mode is BackgroundMode.Picture or BackgroundMode.SolidColour)
            {
                _mode = mode;
                AdaptTo(mode);
                RenderPreviews();
            }
            else
                await ExplainCannotSwitchInto(mode);
        }

        private void LoadFit()
        {
            _loadingFit = true;
            try
            {
                foreach (var item in FitBox.Items.OfType<ComboBoxItem>())
                    if (item.Tag is WallpaperFit itemFit && itemFit == _fit)
                    {
                        FitBox.SelectedItem = item;
                        // Returning here still runs the finally block, so _loadingFit is always
                        // cleared.
                        return;
                    }
            }
            finally
            {
                _loadingFit = false;
            }
        }

        private void Fit_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingFit || FitBox.SelectedItem is not ComboBoxItem {Tag: WallpaperFit fit})
                return;
            _fit = fit;
            RenderPreviews();
        }

        private async Task ExplainCannotSwitchInto(BackgroundMode mode)
        {
            // The combo box has already moved its selection; put it back before showing the
            // explanation so the page never appears to have adopted an unsupported mode.
            _loadingMode = true;
            try
            {
                // _mode still holds the mode from before this choice, so this puts the box back.
                // If the page opened on Spotlight or Slideshow, that is the mode it returns to.
                SelectMode(_mode);
            }
            finally
            {
                _loadingMode = false;
            }

            // The dialog is awaited only after the revert, so the box already shows the kept mode
            // while the message is open.
            await MessageDialogs.ShowMessage(HostWindow, CannotSwitchMessage(mode));
        }

        private static string CannotSwitchMessage(BackgroundMode mode) =>
            mode switch
            {
                BackgroundMode.Slideshow => "A slideshow does not work correctly with multiple Virtual Desktops",
                BackgroundMode.Spotlight => "Windows Spotlight uses internal Windows functionality that we cannot access. Please configure via Windows",
                _ => ""
            };

        private void BuildPreviews()
        {
            // One preview per live desktop, with the configured name and wallpaper where the
            // configuration has an entry for that position.
            var configured = _desktops.ConfiguredDesktops;
            // Live desktops past the end of the configuration get an empty name and no wallpaper.
            // Configured entries past the last live desktop get no preview, so
            // WorkingConfiguration leaves them out.
            string ConfiguredName(int position) =>
                position < configured.Count ? configured[position].Name : "";
            string ConfiguredWallpaper(int position) =>
                position < configured.Count ? configured[position].Wallpaper : null;
            PreviewItems.ItemsSource =
                _desktops.Desktops.Select((desktop, position) => new DesktopBackgroundPreview(desktop, ConfiguredName(position), ConfiguredWallpaper(position), _mode, _fit, _colour)).ToList();
        }

        private void RenderPreviews()
        {
            // Every preview repaints from the page's shared mode, fit and colour. Per-desktop
            // state is only the name and wallpaper.
            foreach (var preview in Previews)
                preview.Render(_mode, _fit, _colour);
        }

        /// <summary>
        ///     The thumbnail affordance. Only offered for a picture, because under a colour the
        ///     thumbnail has nothing for a picker to change.
        /// </summary>
        private async void Preview_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The button stays clickable under a solid colour, so this check is what keeps the
            // picker from opening.
            if (_mode != BackgroundMode.Picture)
                return;

            var preview = (DesktopBackgroundPreview) ((Control) sender._assert().NotNull()).DataContext._assert().NotNull();
            var file = await ChooseImage($"Choose the wallpaper for desktop {preview.Desktop.Index}");
            if (file is null)
                return;

            preview.SetWallpaper(file.Path);
        }

        /// <summary>
        ///     Keeps Enter in the name box from reaching the dialog, where it would press OK
        ///     while the user was still typing.
        /// </summary>
        private void DesktopName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                e.Handled = true;
        }

        /// <summary>
        ///     Puts the same picture behind every desktop at once.
        /// </summary>
        private async void SetAll_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            var file = await ChooseImage("Choose the wallpaper for all desktops");
            if (file is null)
                return;
            // The handler does not check the mode. It is only reachable under Picture because
            // PictureActions is hidden in every other mode.
            foreach (var preview in Previews)
                preview.SetWallpaper(file.Path);
        }

        /// <summary>
        ///     The flat palette. Every desktop shows the one colour, so a swatch click repaints
        ///     every thumbnail.
        /// </summary>
        private void BuildColourPalette()
        {
            foreach (var colour in PaletteColours)
            {
                var swatch = new Border
                {
                    Width = 30, Height = 30, Margin = new Thickness(0, 0, 6, 0), CornerRadius = new CornerRadius(4),
                    Background = ImmutableBrush(colour), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
                    Cursor = new Cursor(StandardCursorType.Hand), Tag = colour,
                };
                ToolTip.SetTip(swatch, "Use this colour on every desktop");
                swatch.PointerReleased += Swatch_Click;
                ColourPalette.Children.Add(swatch);
            }
        }

        private void Swatch_Click(object sender, PointerReleasedEventArgs e)
        {
            // Swatches listen for pointer release, not Click, so only a left-button release picks
            // a colour.
            if (e.InitialPressMouseButton != MouseButton.Left)
                return;
            // BuildColourPalette stores the colour in Tag, so this cast always matches.
            _colour = (Colour) ((Border) sender._assert().NotNull()).Tag._assert().NotNull();
            // Picking a colour also switches to solid colour. LoadMode updates the box and note
            // without firing Mode_Changed, and the previews are then repainted once.
            _mode = BackgroundMode.SolidColour;
            LoadMode();
            RenderPreviews();
        }

        /// <summary>
        ///     Sets the box without asking; only turning it on by hand asks for confirmation.
        /// </summary>
        private void LoadManageBackgrounds(bool manageBackgrounds)
        {
            _loadingManageBox = true;
            try
            {
                ManageBackgroundsBox.IsChecked = manageBackgrounds;
            }
            finally
            {
                _loadingManageBox = false;
            }
        }

        private async void ManageBackgrounds_Changed(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_loadingManageBox)
                return;

            // An indeterminate box counts as off.
            var managing = ManageBackgroundsBox.IsChecked ?? false;
            // Only turning management on asks for confirmation. Turning it off takes effect at
            // once.
            if (managing && !await ConfirmTakingOverWallpapers())
            {
                // Putting the box back is the cancellation.
                LoadManageBackgrounds(false);
                return;
            }

            QuavirenManagesDesktopBackgrounds = managing;
        }

        private Task<bool> ConfirmTakingOverWallpapers() =>
            MessageDialogs.Confirm(
                HostWindow,
                "Let Quaviren manage your desktop wallpapers?\n\n" +
                "Quaviren will take over each desktop's wallpaper: it stores your per-desktop wallpapers itself and sets Windows to show a single wallpaper on every desktop, so switching desktops no longer flickers or fades.\n\n" +
                "While this is on, Windows' own per-desktop wallpaper settings are ignored and Quaviren's are used. Turning it off — or closing Quaviren normally — restores your per-desktop wallpapers to Windows.",
                "OK", "Cancel");

        private static IBrush ImmutableBrush(Colour colour) =>
            new ImmutableSolidColorBrush(colour.ToAvaloniaColour());

        /// <summary>
        ///     A standard image picker, showing only image files.
        /// </summary>
        private async Task<WallpaperImageFile> ChooseImage(string title)
        {
            var provider = HostWindow.StorageProvider;
            var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
                FileTypeFilter = [ImageFileFilter, FilePickerFileTypes.All]
            });

            // Returns null when the picker is cancelled or the chosen file has no local path.
            // Callers then leave every wallpaper as it was.
            return files is {Count: 1} && files[0] is {} file && file.TryGetLocalPath() is {} path
                ? new WallpaperImageFile(path)
                : null;
        }
    }
}
