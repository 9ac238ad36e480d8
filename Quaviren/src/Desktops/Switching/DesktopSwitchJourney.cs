using Quaviren.Desktops.Windows;
using Quaviren.Foundation.COM;
using System.Threading.Tasks;
using System.Threading;

namespace Quaviren.Desktops.Switching;

// The live journey to a switch target.
//
// A request that finds a journey already under way only replaces the target: the one
// driving picks up the latest target after its current switch instead of a second,
// concurrent journey starting. The drive ends only when no target is queued.
internal sealed class DesktopSwitchJourney
{
	private readonly ForegroundSeizer _foregroundSeizer;
	private readonly IApartmentThread _apartmentThread;
	private Desktop? _latestTarget;
	private bool _latestTargetHasNoWindows;
	// One switch drives at a time: while set, newly aimed targets are left for the
	// driver's post-switch re-read to pick up.
	private bool _driving;
	private readonly System.Threading.Lock _lock = new();

	internal DesktopSwitchJourney(ForegroundSeizer foregroundSeizer, IApartmentThread apartmentThread)
	{
		_foregroundSeizer = foregroundSeizer;
		_apartmentThread = apartmentThread;
	}

	public void AimAt(Desktop target, bool targetHasNoWindows)
	{
		using (_lock.EnterScope())
		{
			_latestTarget = target;
			_latestTargetHasNoWindows = targetHasNoWindows;
			// The running driver will read this target after its current switch, so a second post
			// is skipped.
			if (_driving)
			{
				return;
			}

			_driving = true;
		}

		// Posted outside the lock, so the apartment thread never waits on a lock held while
		// posting.
		_apartmentThread.Post(DriveTowardLatestTarget);
	}

	// Resolved once everything already queued on the apartment thread before this call
	// has run, the switches included.
	public Task WhenSettled()
	{
		// Continuations run asynchronously, so awaiters do not resume inline on the apartment
		// thread.
		var settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		_apartmentThread.Post(settled.SetResult);
		return settled.Task;
	}

	private void DriveTowardLatestTarget()
	{
		while (true)
		{
			Desktop target;
			bool targetHasNoWindows;
			// Take the target only if there is one — otherwise release the drive under
			// the same lock, so no aim can queue behind a journey that never looks again.
			using (_lock.EnterScope())
			{
				if (_latestTarget is null)
				{
					_driving = false;
					return;
				}

				target = _latestTarget;
				targetHasNoWindows = _latestTargetHasNoWindows;
				// Clearing the target lets the next pass see whether a newer aim arrived during
				// the switch.
				_latestTarget = null;
			}

			// Take the foreground before the switch, so the switch does not wait on the
			// foreground window of the desktop being left.
			_foregroundSeizer.Seize();

			target.SwitchTo(DesktopSwitchBehavior.SkipWindowFocusManagement);
			// An empty final desktop has no window to take the foreground: hold it with
			// the foothold once more.
			HoldEmptyFinalDesktop(targetHasNoWindows);
		}
	}

	private void HoldEmptyFinalDesktop(bool targetHasNoWindows)
	{
		if (!targetHasNoWindows)
		{
			return;
		}

		using (_lock.EnterScope())
		{
			// A newer target is already queued; the loop will switch again, so a seize here would
			// be wasted.
			if (_latestTarget is not null)
			{
				return;
			}
		}

		_foregroundSeizer.Seize();
	}
}
