using System.Windows.Threading;

namespace EVRARO;

/// <summary>끄는 동안 잦게 오는 값을 한 프레임에 한 번만 적용하고, 값이 멈추고 delay ms 가 지나면 한 번 마무리한다.</summary>
public sealed class DragCoalescer
{
    private readonly Dispatcher _dispatcher;
    private readonly Action<double> _apply;
    private readonly Action _settle;
    private readonly DispatcherTimer _quiet;
    private double? _pending;
    private bool _queued;

    public DragCoalescer(Dispatcher dispatcher, Action<double> apply, Action settle, int delay)
    {
        (_dispatcher, _apply, _settle) = (dispatcher, apply, settle);
        _quiet = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMilliseconds(delay) };
        _quiet.Tick += (_, _) => Flush();
    }

    /// <summary>마무리를 기다리는 값이 있다.</summary>
    public bool Active { get; private set; }

    /// <summary>새 값 — 다음 그리기 전에 한 번 적용하고, 마무리를 미룬다.</summary>
    public void Push(double value)
    {
        _pending = value;
        Active = true;
        if (!_queued)
        {
            _queued = true;
            _dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(ApplyNow));
        }
        _quiet.Stop();
        _quiet.Start();
    }

    /// <summary>기다리는 값을 바로 적용한다 — 마무리는 그대로 기다린다.</summary>
    public void ApplyNow()
    {
        _queued = false;
        if (_pending is not { } value) return;
        _pending = null;
        _apply(value);
    }

    /// <summary>기다리는 값을 적용하고 바로 마무리한다.</summary>
    public void Flush()
    {
        _quiet.Stop();
        ApplyNow();
        if (!Active) return;
        Active = false;
        _settle();
    }
}
