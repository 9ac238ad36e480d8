/*
 * Reports whether the real desktop is on screen: true only when no grid overlay is visible and no
 * switch slide covers the screen.
 */
using Compze.DependencyInjection.Abstractions;
using Quaviren.Overlay;

namespace Quaviren.Shell
{
    internal class DesktopVisibilityChecker
    {
        /// <summary>
        /// Resolved on each read rather than at construction; GlobalHotkeyActions takes
        /// CurrentTaskbarCapturePolicy, which takes this checker, so fetching both later avoids a
        /// construction cycle.
        /// </summary>
        private readonly IServiceResolver<OverlaysControllerHub> _overlaysControllerHub;
        private readonly IServiceResolver<GlobalHotkeyActions> _globalHotkeyActions;

        public DesktopVisibilityChecker(IServiceResolver<OverlaysControllerHub> overlaysControllerHub,
            IServiceResolver<GlobalHotkeyActions> globalHotkeyActions)
        {
            _overlaysControllerHub = overlaysControllerHub;
            _globalHotkeyActions = globalHotkeyActions;
        }

        public bool IsRealDesktopOnScreen => !_overlaysControllerHub.Resolve().IsAnyGridVisible && !_globalHotkeyActions.Resolve().SwitchSlideCoversScreen;
    }
}
