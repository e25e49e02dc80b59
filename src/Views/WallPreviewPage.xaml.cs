/*
 * Shows a live preview of one area of a remote screen, streamed through ConnectionService, and
 * sends touches and typed characters back as mouse and key commands. OnAppearing subscribes to
 * frame and status events, starts the connection's reader with a fresh token source, and selects
 * the first area, which starts the preview. OnDisappearing stops the preview, unsubscribes,
 * cancels and clears that token source, and releases the native view and bitmap. Each frame is
 * decoded into an Android Bitmap and painted on the main thread. Its size is kept so that touches
 * can be mapped from view coordinates, through the frame, back to the selected region.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using RalmeLia.Mobile.Services;

// Android nativo
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Microsoft.Maui.Handlers;

namespace RalmeLia.Mobile.Views;

public partial class WallPreviewPage : ContentPage
{
    private readonly ConnectionService _conn;
    private CancellationTokenSource? _cts;
    private bool _started;
    /// <summary>
    /// Requested area in remote-screen pixels, as X, Y, width and height; OnAreaChanged sets it to
    /// one of four 1920x1080 tiles.
    /// </summary>
    private (int X, int Y, int W, int H) _region = (0, 0, 1920, 1080);
    private int _fps = 10;
    private int _quality = 91;

    /// <summary>
    /// Size of the latest frame; it stays zero until a frame arrives, so MapTouchToScreen rejects
    /// every touch before then.
    /// </summary>
    private int _lastFrameW;
    private int _lastFrameH;
    private Action<string>? _statusHandler;

    /// <summary>
    /// Taken from the image handler when the first frame arrives, so the touch handler is attached
    /// only once.
    /// </summary>
    private ImageView? _nativeImageView;
    private Bitmap? _currentBitmap;
    /// <summary>
    /// True between a Down and the matching Up or Cancel, while the left button is held on the
    /// remote side.
    /// </summary>
    private bool _dragging;
    // última posição e throttle do mouse
    private int _lastSX = -1, _lastSY = -1;
    /// <summary>
    /// MinValue lets the first move pass the time check.
    /// </summary>
    private DateTime _lastMoveSent = DateTime.MinValue;
    /// <summary>
    /// A move is sent only if it is at least 2 pixels away (dx+dy) and at least 12 ms after the
    /// last one; from (100,100) to (101,100) the distance is 1, so the move is dropped.
    /// </summary>
    private static readonly TimeSpan _minMoveInterval = TimeSpan.FromMilliseconds(12);
    private const int _movePixelThreshold = 2;

    public WallPreviewPage(ConnectionService conn)
    {
        InitializeComponent();
        _conn = conn;

        btnStart.Clicked += async (_, __) =>
        {
            try { await StartAsync(); }
            catch (Exception ex) { await DisplayAlert("Start", ex.Message, "OK"); }
        };
        btnStop.Clicked += async (_, __) =>
        {
            try { await StopAsync(); }
            catch (Exception ex) { await DisplayAlert("Stop", ex.Message, "OK"); }
        };

        btnSnap.Clicked += async (_, __) =>
        {
            try
            {
                await _conn.SendAsync("PRINTSCREEN_REQ",
                    new { q = _quality }, _cts!.Token);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Snap", ex.Message, "OK");
            }
        };

        // Kept in a field so the same delegate instance can be removed again in OnDisappearing.
        _statusHandler = msg => MainThread.BeginInvokeOnMainThread(() =>
        {
            lblLast.Text = $"last: STATUS {msg}";
        });
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // A new token source for each appearance; the reader and all later sends use it.
        _cts = new CancellationTokenSource();
        // Assinados a cada aparição: OnDisappearing os remove.
        _conn.PrintscreenReceived += OnPrintscreen;
        _conn.StatusMsg += _statusHandler;
        _conn.StartReader(_cts.Token);

        // Setting the index fires OnAreaChanged, which starts the preview itself if _started is
        // still false; then it is not started again here.
        pkArea.SelectedIndex = 0;
        if (_started) return;
        try { await StartAsync(); }
        catch (Exception ex) { await DisplayAlert("Start", ex.Message, "OK"); }
    }

    protected override async void OnDisappearing()
    {
        // Stop runs first because it needs _cts; its errors are swallowed so the cleanup below
        // still runs.
        try { await StopAsync(); } catch { }
        _conn.PrintscreenReceived -= OnPrintscreen;

        if (_statusHandler != null)
            _conn.StatusMsg -= _statusHandler;

        // After this, _cts is null, so OnAreaChanged and OnImageTouch return early.
        _cts?.Cancel();
        _cts = null;

        // Android: desanexa touch e libera bitmap
        if (_nativeImageView != null)
        {
            _nativeImageView.Touch -= OnImageTouch;
            _nativeImageView = null;
        }

        try
        {
            _currentBitmap?.Dispose();
            _currentBitmap = null;
        }
        catch { }

        base.OnDisappearing();
    }

    private Task StartAsync()
    {
        _started = true;
        lblInfo.Text = $"FPS {_fps} • Q{_quality} • {_region.W}x{_region.H}";
        return _conn.StartPreviewAsync(_region.X, _region.Y, _region.W, _region.H, _fps, _quality, _cts!.Token);
    }

    private Task StopAsync()
    {
        _started = false;
        return _conn.StopPreviewAsync(_cts!.Token);
    }

    /// <summary>
    /// Maps the picker index to a tile; it updates the region of a running preview or starts one,
    /// and does nothing before OnAppearing has created _cts.
    /// </summary>
    private async void OnAreaChanged(object? sender, EventArgs e)
    {
        if (_cts == null || pkArea.SelectedIndex < 0) return;

        _region = pkArea.SelectedIndex switch
        {
            0 => (0, 0, 1920, 1080),
            1 => (1920, 0, 1920, 1080),
            2 => (0, 1080, 1920, 1080),
            3 => (1920, 1080, 1920, 1080),
            _ => (0, 0, 1920, 1080)
        };

        try
        {
            if (_started)
                await _conn.SetRegionAsync(_region.X, _region.Y, _region.W, _region.H, _fps, _quality, _cts.Token);
            else
                await StartAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Área", ex.Message, "OK");
        }
    }

    private void OnPrintscreen(int w, int h, byte[] bytes)
    {
        // The size is recorded before decoding, so touch mapping follows the latest frame size
        // even if the decode fails.
        _lastFrameW = w;
        _lastFrameH = h;

        if (imgPreview.Handler?.PlatformView is ImageView iv)
        {
            if (_nativeImageView == null)
            {
                _nativeImageView = iv;
                _nativeImageView.Touch += OnImageTouch;
            }

            // Decodifica JPG e pinta — rápido e sem MemoryStream
            var bmp = BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);
            // Bytes that do not decode are dropped, and the previous image stays on screen.
            if (bmp == null) return;

            // Swaps atomically; the previous bitmap is disposed on the main thread only after the
            // new one has replaced it, so a frame still queued there is never disposed first.
            var old = Interlocked.Exchange(ref _currentBitmap, bmp);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                iv.SetImageBitmap(bmp);
                try { old?.Dispose(); } catch { }
            });
        }
    }

    /// <summary>
    /// Sends only the characters appended since the last change, one at a time and in order;
    /// deletions and equal-length edits send nothing. For example, "" to "ab" sends "a" and then
    /// "b".
    /// </summary>
    private async void OnKeysChanged(object? sender, TextChangedEventArgs e)
    {
        var oldTextLength = e.OldTextValue?.Length ?? 0;
        var newText = e.NewTextValue ?? "";
        if (newText.Length <= oldTextLength) return;

        var added = newText.Substring(oldTextLength);
        try
        {
            foreach (var ch in added)
                await _conn.SendKeyAsync(ch.ToString(), _cts?.Token ?? CancellationToken.None);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Teclas", ex.Message, "OK");
        }

        // Clearing raises TextChanged again with empty text, and that call stops at the length
        // check.
        txtKeys.Text = string.Empty;
    }

    // Mapeia um toque na View (ImageView no Android) para coordenada real do monitor projetado
    private (bool ok, int sx, int sy) MapTouchToScreen(
        float touchX, float touchY, int viewW, int viewH,
        int bmpW, int bmpH, (int X, int Y, int W, int H) region)
    {
        // Example: a 1000x800 view and a 1920x1080 frame give scale 0.5208, a displayed size of
        // 1000x562.5 and offsetY 118.75; touch (500,400) maps to bitmap (960,540), which is remote
        // (2880,540) in region (1920,0,1920,1080).
        if (bmpW <= 0 || bmpH <= 0 || viewW <= 0 || viewH <= 0) return (false, 0, 0);

        // FIT (Aspect.AspectFit no MAUI)
        var scale = System.Math.Min(viewW / (double)bmpW, viewH / (double)bmpH);
        var displayW = bmpW * scale;
        var displayH = bmpH * scale;

        var offsetX = (viewW - displayW) / 2.0;
        var offsetY = (viewH - displayH) / 2.0;

        // Touches on the letterbox bands outside the fitted picture are rejected.
        if (touchX < offsetX || touchX > offsetX + displayW ||
            touchY < offsetY || touchY > offsetY + displayH)
            return (false, 0, 0);

        double bitmapX = (touchX - offsetX) / scale;
        double bitmapY = (touchY - offsetY) / scale;

        // Scales bitmap pixels to region pixels, so a frame whose size differs from the region
        // still maps correctly.
        double sx = region.X + (bitmapX * ((double)region.W / bmpW));
        double sy = region.Y + (bitmapY * ((double)region.H / bmpH));

        return (true, (int)System.Math.Round(sx), (int)System.Math.Round(sy));
    }

    /// <summary>
    /// Turns touches into MOUSE_CMD messages without awaiting them; setting Handled to false leaves
    /// the event to Android.
    /// </summary>
    private void OnImageTouch(object? sender, Android.Views.View.TouchEventArgs e)
{
    if (_cts == null || _nativeImageView == null)
    {
        e.Handled = false;
        return;
    }

    var ct = _cts.Token;

    int viewW = _nativeImageView.Width;
    int viewH = _nativeImageView.Height;

    var action = e.Event.Action;
    float tx = e.Event.GetX();
    float ty = e.Event.GetY();

    var (ok, sx, sy) = MapTouchToScreen(tx, ty, viewW, viewH, _lastFrameW, _lastFrameH, _region);
    // Up or Cancel outside the picture still releases a held button, at the last position sent.
    if (!ok && _dragging && action is (MotionEventActions.Up or MotionEventActions.Cancel))
        (sx, sy) = (_lastSX, _lastSY);
    else if (!ok) { e.Handled = false; return; }

    switch (action)
    {
        case MotionEventActions.Down:
            {
                _dragging = true;

                _lastSX = sx; _lastSY = sy;
                // Clears the throttle time, so the first Move after a Down is not held back by the
                // time check.
                _lastMoveSent = DateTime.MinValue;

                // 1) move até o ponto (envia move “sem throttle”)
                _ = _conn.SendAsync("MOUSE_CMD", new { x = sx, y = sy, button = "", clicks = 0 }, ct);

                // 2) SEGURA o botão
                _ = _conn.SendAsync("MOUSE_CMD", new { x = sx, y = sy, button = "downLeft", clicks = 0 }, ct);

                e.Handled = true;
                break;
            }

        case MotionEventActions.Move:
            {
                // A Move without a prior Down sends nothing.
                if (!_dragging) { e.Handled = false; break; } // em hover normal não envia

                // threshold + throttle
                if (System.Math.Abs(sx - _lastSX) + System.Math.Abs(sy - _lastSY) >= _movePixelThreshold
                    && (DateTime.UtcNow - _lastMoveSent) >= _minMoveInterval)
                {
                    _lastSX = sx; _lastSY = sy;
                    _lastMoveSent = DateTime.UtcNow;

                    _ = _conn.SendAsync("MOUSE_CMD", new { x = sx, y = sy, button = "move", clicks = 0 }, ct);
                }
                e.Handled = true;
                break;
            }

        case MotionEventActions.Up:
        case MotionEventActions.Cancel:
            {
                // A button-up is sent only if a Down was sent first, so a stray Up or Cancel sends
                // nothing.
                if (_dragging)
                {
                    _dragging = false;
                    _ = _conn.SendAsync("MOUSE_CMD", new { x = sx, y = sy, button = "upLeft", clicks = 0 }, ct);
                }
                e.Handled = true;
                break;
            }

        // Other actions are left unhandled.
        default:
            e.Handled = false;
            break;
    }
}
}
