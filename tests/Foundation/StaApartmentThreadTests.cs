using Quaviren.Foundation.COM;
using Vanara.PInvoke;
using static Vanara.PInvoke.User32;

namespace Quaviren.Tests.Foundation;

public class StaApartmentThreadTests
{
    [Fact]
    public void Work_runs_on_the_apartment_thread_and_its_result_or_failure_comes_back()
    {
        using var apartment = new StaApartmentThread();

        var (thread, name) = apartment.Run(() => (Environment.CurrentManagedThreadId, Thread.CurrentThread.Name));

        Assert.NotEqual(Environment.CurrentManagedThreadId, thread);
        Assert.Equal("STA apartment", name);
        Assert.Equal(thread, apartment.Run(() => apartment.Run(() => Environment.CurrentManagedThreadId)));
        Assert.Throws<InvalidOperationException>(() => apartment.Run(() => throw new InvalidOperationException("from the apartment")));
    }

    [Fact]
    public async Task While_idle_it_dispatches_the_window_messages_sent_to_its_windows()
    {
        using var apartment = new StaApartmentThread();
        var received = new TaskCompletionSource<(uint Message, int Thread)>();
        WindowProc procedure = (window, message, wParam, lParam) =>
        {
            if (message == 0x8001) received.TrySetResult((message, Environment.CurrentManagedThreadId));
            return DefWindowProc(window, message, wParam, lParam);
        };
        var (window, apartmentThread) = apartment.Run(() =>
        {
            RegisterClassEx(new WNDCLASSEX { cbSize = 80, lpfnWndProc = procedure, lpszClassName = "ApartmentTestWindow" });
            return (CreateWindowEx(0, "ApartmentTestWindow", "", 0, 0, 0, 10, 10).DangerousGetHandle(), Environment.CurrentManagedThreadId);
        });

        Assert.True(PostMessage(new HWND(window), 0x8001));

        Assert.Equal(apartmentThread, (await received.Task.WaitAsync(TimeSpan.FromSeconds(5))).Thread);
        GC.KeepAlive(procedure);
    }
}
