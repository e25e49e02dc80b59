// Stand-in da API Android (Android.Graphics, Android.Views, Android.Widget): só os membros que o app chama.
// BitmapFactory lê de verdade a largura e a altura do cabeçalho JPEG; não há pixels.
namespace Android.Graphics
{
    public sealed class Bitmap : IDisposable
    {
        internal Bitmap(int width, int height) { Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
        public bool IsRecycled { get; private set; }
        public void Dispose() => IsRecycled = true;
    }

    public static class BitmapFactory
    {
        /// <summary>Lê o tamanho no marcador SOF do JPEG; null quando os bytes não são uma imagem.</summary>
        public static Bitmap? DecodeByteArray(byte[] data, int offset, int length)
        {
            int end = offset + length;
            if (length < 4 || data[offset] != 0xFF || data[offset + 1] != 0xD8) return null;
            int i = offset + 2;
            while (i + 4 <= end)
            {
                if (data[i] != 0xFF) return null;
                byte marker = data[i + 1];
                if (marker == 0xFF) { i++; continue; }
                if (marker is 0xD9 or 0xDA) return null; // fim ou scan antes de um SOF
                int segLen = (data[i + 2] << 8) | data[i + 3];
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC);
                if (sof && i + 9 <= end)
                {
                    int h = (data[i + 5] << 8) | data[i + 6];
                    int w = (data[i + 7] << 8) | data[i + 8];
                    return w > 0 && h > 0 ? new Bitmap(w, h) : null;
                }
                i += 2 + segLen;
            }
            return null;
        }
    }
}

namespace Android.Views
{
    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }

    public sealed class MotionEvent
    {
        private readonly float _x, _y;
        private MotionEvent(MotionEventActions action, float x, float y) { Action = action; _x = x; _y = y; }
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState)
            => new(action, x, y);
        public MotionEventActions Action { get; }
        public float GetX() => _x;
        public float GetY() => _y;
    }

    public class View
    {
        public View(Android.Content.Context? context) { }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public event EventHandler<TouchEventArgs>? Touch;

        public void Layout(int l, int t, int r, int b) { Width = r - l; Height = b - t; }

        /// <summary>Entrega o toque aos ouvintes de Touch; true quando um deles o tratou.</summary>
        public bool DispatchTouchEvent(MotionEvent e)
        {
            var args = new TouchEventArgs(true, e);
            Touch?.Invoke(this, args);
            return Touch != null && args.Handled;
        }

        public sealed class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }
    }
}

namespace Android.Widget
{
    public class ImageView : Android.Views.View
    {
        public ImageView(Android.Content.Context? context) : base(context) { }
        /// <summary>O bitmap mostrado agora.</summary>
        public Android.Graphics.Bitmap? Bitmap { get; private set; }
        public event EventHandler? BitmapChanged;
        public void SetImageBitmap(Android.Graphics.Bitmap? bm) { Bitmap = bm; BitmapChanged?.Invoke(this, EventArgs.Empty); }
    }
}
