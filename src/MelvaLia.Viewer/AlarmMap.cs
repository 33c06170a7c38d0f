/*
 * Fetches the zoom-16 map tile that contains a coordinate, draws a red dot at the coordinate's
 * spot within it and returns the result as a PNG-backed Bitmap. Network failures, timeouts and
 * undecodable data give null, while caller cancellation propagates.
 */
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace MelvaLia.Viewer;

// The OpenStreetMap tile around an alarm's point with the point marked; null when the tile can't be had.
public static class AlarmMap
{
    private const int Zoom = 16;
    /// <summary>
    /// MELVALIA_MAP_TILES replaces the tile URL template; an empty value counts as unset.
    /// </summary>
    private static readonly string tileAddress = Environment.GetEnvironmentVariable("MELVALIA_MAP_TILES") is { Length: > 0 } setting ? setting : "https://tile.openstreetmap.org/{z}/{x}/{y}.png";
    private static readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(10), DefaultRequestHeaders = { { "User-Agent", "MelvaLiaViewer/1.0" } } };

    public static async Task<Bitmap?> RenderAsync(double latitude, double longitude, CancellationToken token)
    {
        var tiles = 1 << Zoom;
        var radians = latitude * Math.PI / 180;
        var x = (longitude + 180) / 360 * tiles;
        // Web Mercator tile coordinates: e.g. latitude 0 and longitude 0 give x = y = 32768 of
        // 65536 tiles. The integer parts pick the tile and the fractions place the dot.
        var y = (1 - Math.Log(Math.Tan(radians) + 1 / Math.Cos(radians)) / Math.PI) / 2 * tiles;
        byte[] tile;
        try { tile = await client.GetByteArrayAsync(tileAddress.Replace("{z}", $"{Zoom}").Replace("{x}", $"{(int)x}").Replace("{y}", $"{(int)y}"), token); }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) when (!token.IsCancellationRequested) { return null; }
        using var map = SKBitmap.Decode(tile);
        if (map is null) return null;
        using (var canvas = new SKCanvas(map))
        using (var paint = new SKPaint { Color = SKColors.Red, IsAntialias = true })
            canvas.DrawCircle((float)((x - Math.Floor(x)) * map.Width), (float)((y - Math.Floor(y)) * map.Height), 7, paint);
        using var png = map.Encode(SKEncodedImageFormat.Png, 100);
        return new Bitmap(png.AsStream());
    }
}
