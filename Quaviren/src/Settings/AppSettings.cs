using System.Text.Json.Serialization;

using Quaviren.Composition.Animations;
using Quaviren.Foundation;
using Quaviren.Geometry;
using Quaviren.Input.Hotkeys;
using Quaviren.Overlay;

namespace Quaviren.Settings;

/// <summary>
/// Every clamped property clamps in its setter, so values read from JSON are forced into range
/// during deserialization as well.
/// </summary>
public sealed class AppSettings : IOverlayConfiguration
{
	/// <summary>
	/// Hard limit on the grid size; anything beyond this becomes painfully small once scaled down.
	/// </summary>
	public const int MaxGridDimension = 6;

	/// <summary>
	/// Lower bound on each animation's duration.
	/// </summary>
	public const int MinAnimationMilliseconds = 50;

	/// <summary>
	/// Upper bound on each animation's duration.
	/// </summary>
	public const int MaxAnimationMilliseconds = 5000;

	private double slideHorizontalEasingEndSpeed;

	private double slideVerticalEasingEndSpeed;

	private double overlayOpenZoomEasingEndSpeed;

	private double overlayCloseZoomEasingEndSpeed;

	private double focusRingFadeInEasingEndSpeed;

	private double windowDropSettleEasingEndSpeed;

	/// <summary>
	/// Hard lower bound on every easing edge speed.
	/// </summary>
	public const double MinEasingSpeed = 0;

	/// <summary>
	/// Hard upper bound on every easing edge speed.
	/// </summary>
	public const double MaxEasingSpeed = 5;
	public int Rows
	{
		get => rows;
		// A grid is always 1 to 6 on each side; a stored 0 becomes 1 and a 9 becomes 6.
		set => rows = Math.Clamp(value, 1, MaxGridDimension);
	}

	public int Columns
	{
		get => columns;
		set => columns = Math.Clamp(value, 1, MaxGridDimension);
	}

	public bool WrapAround { get; set; }

	/// <summary>
	/// Whether Quaviren manages the wallpaper of each virtual desktop. When on, the Windows
	/// wallpaper is restored once Quaviren quits. Off by default.
	/// </summary>
	public bool QuavirenManagesDesktopBackgrounds { get; set; }

	/// <summary>
	/// Whether desktop animations also play during a Remote Desktop session. Off by default.
	/// </summary>
	public bool EnableAnimationsInRemoteDesktop { get; set; }

	/// <summary>
	/// Whether desktop motion may play: the saved switch (<see cref="EnableAnimations" />) with the
	/// remote-session gate folded in — inside a Remote Desktop session it also needs
	/// <see cref="EnableAnimationsInRemoteDesktop" />.
	/// </summary>
	public bool AnimationsEnabled => EnableAnimations && (EnableAnimationsInRemoteDesktop || !RemoteDesktopSession.IsActive);

	/// <summary>
	/// Duration of the horizontal (left/right) desktop slide, clamped to
	/// <see cref="MinAnimationMilliseconds" />…<see cref="MaxAnimationMilliseconds" />.
	/// </summary>
	public int SlideDurationHorizontalMilliseconds
	{
		get => slideDurationHorizontalMilliseconds;
		// A stored 20 reads back as 50 and a 9000 as 5000.
		set => slideDurationHorizontalMilliseconds = Math.Clamp(value, MinAnimationMilliseconds, MaxAnimationMilliseconds);
	}

	/// <summary>
	/// Duration of the vertical (up/down) desktop slide, clamped like the horizontal one.
	/// </summary>
	public int SlideDurationVerticalMilliseconds
	{
		get => slideDurationVerticalMilliseconds;
		set => slideDurationVerticalMilliseconds = Math.Clamp(value, MinAnimationMilliseconds, MaxAnimationMilliseconds);
	}

	/// <summary>
	/// Whether the desktop slide holds the taskbar steady while the desktop beneath it moves.
	/// Off by default, letting the whole screen slide.
	/// </summary>
	public bool TaskbarStaysStillDuringSwitch { get; set; }

	/// <summary>
	/// Duration of the overlay's open zoom, clamped like the slides are.
	/// </summary>
	public int OverlayOpenZoomDurationMilliseconds
	{
		get => overlayOpenZoomDurationMilliseconds;
		set => overlayOpenZoomDurationMilliseconds = Math.Clamp(value, MinAnimationMilliseconds, MaxAnimationMilliseconds);
	}

	/// <summary>
	/// Duration of the overlay's close zoom, a setting of its own so a close can be faster than an open.
	/// </summary>
	public int OverlayCloseZoomDurationMilliseconds
	{
		get => overlayCloseZoomDurationMilliseconds;
		set => overlayCloseZoomDurationMilliseconds = Math.Clamp(value, MinAnimationMilliseconds, MaxAnimationMilliseconds);
	}

	/// <summary>
	/// Duration of the focus ring's fade back up, clamped like every other animation duration here.
	/// </summary>
	public int FocusRingFadeInDurationMilliseconds
	{
		get => focusRingFadeInDurationMilliseconds;
		set => focusRingFadeInDurationMilliseconds = Math.Clamp(value, MinAnimationMilliseconds, MaxAnimationMilliseconds);
	}

	/// <summary>
	/// Duration of a dragged window's settle toward its drop-target cell once the user releases the
	/// mouse button, clamped like every other animation duration here.
	/// </summary>
	public int WindowDropSettleDurationMilliseconds
	{
		get => windowDropSettleDurationMilliseconds;
		set => windowDropSettleDurationMilliseconds = Math.Clamp(value, MinAnimationMilliseconds, MaxAnimationMilliseconds);
	}

	/// <summary>
	/// Easing of the horizontal (left/right) desktop slide's ease-in edge, clamped to
	/// <see cref="MinEasingSpeed" />…<see cref="MaxEasingSpeed" />.
	/// </summary>
	public double SlideHorizontalEasingStartSpeed
	{
		get => slideHorizontalEasingStartSpeed;
		// Negative speeds become 0 and anything over 5 becomes 5.
		set => slideHorizontalEasingStartSpeed = Math.Clamp(value, MinEasingSpeed, MaxEasingSpeed);
	}

	/// <summary>
	/// Easing's ease-out edge, clamped like the start edge.
	/// </summary>
	public double SlideHorizontalEasingEndSpeed
	{
		get => slideHorizontalEasingEndSpeed;
		set => slideHorizontalEasingEndSpeed = Math.Clamp(value, MinEasingSpeed, MaxEasingSpeed);
	}

	/// <summary>
	/// Easing of the vertical (up/down) desktop slide's ease-in edge, clamped like the horizontal one.
	/// </summary>
	public double SlideVerticalEasingStartSpeed
	{
		get => slideVerticalEasingStartSpeed;
		set => slideVerticalEasingStartSpeed = Math.Clamp(value, MinEasingSpeed, MaxEasingSpeed);
	}

	/// <summary>
	/// The vertical (up/down) desktop slide's easing ease-out edge, clamped like the ease-in edge.
	/// </summary>
	public double SlideVerticalEasingEndSpeed
	{
		get => slideVerticalEasingEndSpeed;
		set => slideVerticalEasingEndSpeed = Math.Clamp(value, MinEasingSpeed, MaxEasingSpeed);
	}

	/// <summary>
	/// Easing of the overlay's open zoom ease-in edge, clamped like the slide's easing edges are.
	/// </summary>
	public double OverlayOpenZoomEasingStartSpeed
	{
		get => overlayOpenZoomEasingStartSpeed;
		set => overlayOpenZoomEasingStartSpeed = Math.Clamp(value, MinEasingSpeed, MaxEasingSpeed);
	}

	/// <summary>
	/// The overlay open zoom's easing ease-out edge, clamped like the ease-in edge.
	/// </summary>
	public double OverlayOpenZoomEasingEndSpeed
	{
		get => overlayOpenZoomEasingEndSpeed;
		set => overlayOpenZoomEasingEndSpeed = Math.Clamp(value, MinEasingSpeed, MaxEasingSpeed);
	}

	/// <summary>
	/// Easing of the overlay's close zoom ease-in edge, clamped like the open zoom's.
	/// </summary>
	public double OverlayCloseZoomEasingStartSpeed
	{
		get => overlayCloseZoomEasingStartSpeed;
		set => overlayCloseZoomEasingStartSpeed = Math.Clamp(value, MinEasingSpeed, MaxEasingSpeed);
	}

	/// <summary>
	/// The overlay close zoom's easing ease-out edge, clamped like the ease-in edge.
	/// </summary>
	public double OverlayCloseZoomEasingEndSpeed
	{
		get => overlayCloseZoomEasingEndSpeed;
		set => overlayCloseZoomEasingEndSpeed = Math.Clamp(value, MinEasingSpeed, MaxEasingSpeed);
	}

	/// <summary>
	/// Easing of the focus ring's fade back up — the ease-in edge of
	/// <see cref="FocusRingFadeInDurationMilliseconds" />, clamped like the overlay's open and close
	/// zoom's easing edges are.
	/// </summary>
	public double FocusRingFadeInEasingStartSpeed
	{
		get => focusRingFadeInEasingStartSpeed;
		set => focusRingFadeInEasingStartSpeed = Math.Clamp(value, MinEasingSpeed, MaxEasingSpeed);
	}

	/// <summary>
	/// The focus ring fade-in's easing ease-out edge, clamped like the ease-in edge.
	/// </summary>
	public double FocusRingFadeInEasingEndSpeed
	{
		get => focusRingFadeInEasingEndSpeed;
		set => focusRingFadeInEasingEndSpeed = Math.Clamp(value, MinEasingSpeed, MaxEasingSpeed);
	}

	/// <summary>
	/// Easing of the dragged window's drop settle (see
	/// <see cref="WindowDropSettleDurationMilliseconds" />), the ease-in edge, clamped like every
	/// other easing here.
	/// </summary>
	public double WindowDropSettleEasingStartSpeed
	{
		get => windowDropSettleEasingStartSpeed;
		set => windowDropSettleEasingStartSpeed = Math.Clamp(value, MinEasingSpeed, MaxEasingSpeed);
	}

	/// <summary>
	/// The dragged window's drop settle's easing ease-out edge, clamped like the ease-in edge.
	/// </summary>
	public double WindowDropSettleEasingEndSpeed
	{
		get => windowDropSettleEasingEndSpeed;
		set => windowDropSettleEasingEndSpeed = Math.Clamp(value, MinEasingSpeed, MaxEasingSpeed);
	}

	/// <summary>
	/// The horizontal (left/right) desktop slide as one motion description, built from its two
	/// settings halves; assigning one writes both back through the clamping setters above, so the
	/// pair can never drift apart from what the settings hold.
	/// </summary>
	internal AnimationStyle SlideHorizontal
	{
		get => new(Duration: TimeSpan.FromMilliseconds(SlideDurationHorizontalMilliseconds), Easing: new(SlideHorizontalEasingStartSpeed, SlideHorizontalEasingEndSpeed));
		set
		{
			// Rounds to whole milliseconds before clamping, so 0.4 ms rounds to 0 and is raised to
			// 50.
			SlideDurationHorizontalMilliseconds = Milliseconds(value.Duration);
			SlideHorizontalEasingStartSpeed = value.Easing.StartSpeed;
			SlideHorizontalEasingEndSpeed = value.Easing.EndSpeed;
		}
	}

	/// <summary>
	/// The vertical (up/down) desktop slide as one motion description — see <see cref="SlideHorizontal" />.
	/// </summary>
	internal AnimationStyle SlideVertical
	{
		get => new(Duration: TimeSpan.FromMilliseconds(SlideDurationVerticalMilliseconds), Easing: new(SlideVerticalEasingStartSpeed, SlideVerticalEasingEndSpeed));
		set
		{
			SlideDurationVerticalMilliseconds = Milliseconds(value.Duration);
			SlideVerticalEasingStartSpeed = value.Easing.StartSpeed;
			SlideVerticalEasingEndSpeed = value.Easing.EndSpeed;
		}
	}

	/// <summary>
	/// The overlay's open zoom as one motion description — see <see cref="SlideHorizontal" />.
	/// </summary>
	internal AnimationStyle OverlayOpenZoom
	{
		get => new(Duration: TimeSpan.FromMilliseconds(OverlayOpenZoomDurationMilliseconds), Easing: new(OverlayOpenZoomEasingStartSpeed, OverlayOpenZoomEasingEndSpeed));
		set
		{
			OverlayOpenZoomDurationMilliseconds = Milliseconds(value.Duration);
			OverlayOpenZoomEasingStartSpeed = value.Easing.StartSpeed;
			OverlayOpenZoomEasingEndSpeed = value.Easing.EndSpeed;
		}
	}

	/// <summary>
	/// The overlay's close zoom as one motion description — see <see cref="SlideHorizontal" />.
	/// </summary>
	internal AnimationStyle OverlayCloseZoom
	{
		get => new(Duration: TimeSpan.FromMilliseconds(OverlayCloseZoomDurationMilliseconds), Easing: new(OverlayCloseZoomEasingStartSpeed, OverlayCloseZoomEasingEndSpeed));
		set
		{
			OverlayCloseZoomDurationMilliseconds = Milliseconds(value.Duration);
			OverlayCloseZoomEasingStartSpeed = value.Easing.StartSpeed;
			OverlayCloseZoomEasingEndSpeed = value.Easing.EndSpeed;
		}
	}

	/// <summary>
	/// The focus ring's fade back up as one motion description — see
	/// <see cref="SlideHorizontal" />.
	/// </summary>
	internal AnimationStyle FocusRingFadeIn
	{
		get => new(Duration: TimeSpan.FromMilliseconds(FocusRingFadeInDurationMilliseconds), Easing: new(FocusRingFadeInEasingStartSpeed, FocusRingFadeInEasingEndSpeed));
		set
		{
			FocusRingFadeInDurationMilliseconds = Milliseconds(value.Duration);
			FocusRingFadeInEasingStartSpeed = value.Easing.StartSpeed;
			FocusRingFadeInEasingEndSpeed = value.Easing.EndSpeed;
		}
	}

	/// <summary>
	/// The drag-and-drop window settle as one motion description — see
	/// <see cref="SlideHorizontal" />.
	/// </summary>
	internal AnimationStyle WindowDropSettle
	{
		get => new(Duration: TimeSpan.FromMilliseconds(WindowDropSettleDurationMilliseconds), Easing: new(WindowDropSettleEasingStartSpeed, WindowDropSettleEasingEndSpeed));
		set
		{
			WindowDropSettleDurationMilliseconds = Milliseconds(value.Duration);
			WindowDropSettleEasingStartSpeed = value.Easing.StartSpeed;
			WindowDropSettleEasingEndSpeed = value.Easing.EndSpeed;
		}
	}

	/// <summary>
	/// Rounds to the nearest millisecond, so 449.6 ms becomes 450; values beyond the int range do
	/// not fit the cast.
	/// </summary>
	private static int Milliseconds(TimeSpan duration) => (int)Math.Round(duration.TotalMilliseconds);

	/// <summary>
	/// The overlay's open and close zoom is played only when it will actually be seen: the setting
	/// is on and the session animates (see <see cref="AnimationsEnabled" />).
	/// </summary>
	internal bool OpenCloseZoomAnimates => AnimateOverlayOpenClose && AnimationsEnabled;

	/// <summary>
	/// The focus ring's fade back up is played only when it will actually be seen: the
	/// setting is on and the session animates (see <see cref="AnimationsEnabled" />).
	/// </summary>
	internal bool FocusRingFadeInAnimates => AnimateFocusRingReveal && AnimationsEnabled;

	/// <summary>
	/// The drag-and-drop window settle is played only when it will actually be seen: the setting is
	/// on and the session animates (see <see cref="AnimationsEnabled" />).
	/// </summary>
	internal bool WindowDropSettleAnimates => AnimateWindowDropSettle && AnimationsEnabled;

	/// <summary>
	/// Whether Alt+Win+Mouse gestures are intercepted system-wide and acted on. Off by default.
	/// </summary>
	public bool ControlWindowsWithAltWinMouse { get; set; }

	/// <summary>
	/// Backing field defaults apply when the JSON leaves a value out; a stored value still goes
	/// through the clamping setter.
	/// </summary>
	private int rows = 4;

	private int columns = 4;

	public double DesktopMargin { get; set; } = 12;

	public double CornerRadius { get; set; } = 16;

	public bool EnableAnimations { get; set; } = true;

	public bool AnimateDesktopSwitch { get; set; } = true;

	private int slideDurationHorizontalMilliseconds = 450;

	private int slideDurationVerticalMilliseconds = 450;

	public bool AnimateWindowMove { get; set; } = true;

	public bool AnimateOverlayOpenClose { get; set; } = true;

	private int overlayOpenZoomDurationMilliseconds = 300;

	private int overlayCloseZoomDurationMilliseconds = 300;

	public bool AnimateFocusRingReveal { get; set; } = true;

	private int focusRingFadeInDurationMilliseconds = 300;

	public bool AnimateWindowDropSettle { get; set; } = true;

	private int windowDropSettleDurationMilliseconds = 180;

	private double slideHorizontalEasingStartSpeed = 3;

	private double slideVerticalEasingStartSpeed = 3;

	private double overlayOpenZoomEasingStartSpeed = 3;

	private double overlayCloseZoomEasingStartSpeed = 3;

	private double focusRingFadeInEasingStartSpeed = 3;

	private double windowDropSettleEasingStartSpeed = 3;

	public bool OverrideSwitchShortcuts { get; set; } = true;

	public KeyChord SwitchLeft { get; set; } = KeyChord.CtrlWin(Avalonia.Input.Key.Left);

	public KeyChord SwitchRight { get; set; } = KeyChord.CtrlWin(Avalonia.Input.Key.Right);

	public KeyChord SwitchUp { get; set; } = KeyChord.CtrlWin(Avalonia.Input.Key.Up);

	public KeyChord SwitchDown { get; set; } = KeyChord.CtrlWin(Avalonia.Input.Key.Down);

	public KeyChord ToggleGrid { get; set; } = new(Shift: false, Win: true, Alt: false, Ctrl: true, Key: Avalonia.Input.Key.Space);

	public KeyChord ToggleGridPerMonitor { get; set; } = new(Shift: false, Win: true, Alt: true, Ctrl: true, Key: Avalonia.Input.Key.Space);

	public KeyChord MoveLeft { get; set; } = new(Shift: true, Win: true, Alt: false, Ctrl: true, Key: Avalonia.Input.Key.Left);

	public KeyChord MoveRight { get; set; } = new(Shift: true, Win: true, Alt: false, Ctrl: true, Key: Avalonia.Input.Key.Right);

	public KeyChord MoveUp { get; set; } = new(Shift: true, Win: true, Alt: false, Ctrl: true, Key: Avalonia.Input.Key.Up);

	public KeyChord MoveDown { get; set; } = new(Shift: true, Win: true, Alt: false, Ctrl: true, Key: Avalonia.Input.Key.Down);

	Quaviren.Geometry.OverlaySpace.RegionStyle IOverlayConfiguration.PreviewStyle => new(DesktopMargin, CornerRadius);

	bool IOverlayConfiguration.WrapAround => WrapAround;

	/// <summary>
	/// Replaced on every Load, so holders of an older instance won't see later loads.
	/// </summary>
	public static AppSettings Current { get; internal set; } = new();
}
