// Stand-in do telefone (aparelho Android + plataforma MAUI), para rodar e testar o app aqui:
// a thread de UI única, com fila, dispatcher MAUI (IDispatcher/IDispatcherTimer) e SynchronizationContext,
// para que os awaits e o MainThread.BeginInvokeOnMainThread do app voltem a ela, como no Android.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace RalmeLia.Host;

public sealed class UiThread : SynchronizationContext, IDispatcherProvider, IDispatcher
{
    // Uma só por processo: DispatcherProvider e MainThread são globais.
    public static readonly UiThread Instance = new();

    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    // Chamado quando a fila esvazia (o host confere a página atual).
    public Action? Idle;
    // Exceção não tratada de um trabalho da fila (no Android derrubaria o app).
    public Action<Exception>? Error;

    private UiThread()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    private void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            try { work(); if (_queue.Count == 0) Idle?.Invoke(); }
            catch (Exception e) { Error?.Invoke(e); }
        }
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;
    public bool Dispatch(Action action) { _queue.Add(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }
    public IDispatcherTimer CreateTimer() => new UiTimer(this);
    public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));
    public override SynchronizationContext CreateCopy() => this;

    // Roda na thread de UI e espera; a exceção volta a quem chamou.
    public T Invoke<T>(Func<T> func)
    {
        if (!IsDispatchRequired) return func();
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() => { try { tcs.SetResult(func()); } catch (Exception e) { tcs.SetException(e); } });
        return tcs.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action action) => Invoke(() => { action(); return 0; });

    private sealed class UiTimer(UiThread ui) : IDispatcherTimer
    {
        private int _generation; // muda a cada Start/Stop: descarta ticks agendados antes
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;
        public void Start() { Stop(); IsRunning = true; Schedule(_generation); }
        public void Stop() { _generation++; IsRunning = false; }

        private void Schedule(int generation) => ui.DispatchDelayed(Interval, () =>
        {
            if (generation != _generation) return;
            if (IsRepeating) Schedule(generation); else Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        });
    }
}
