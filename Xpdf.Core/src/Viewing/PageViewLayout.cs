/*
 * Converts PDF page sizes in points to device-independent pixels after rotation. It also computes
 * zoom factors for the fit modes and for stepwise zooming, keeping the results within 0.1 to 8.
 */
namespace Xpdf.Core.Viewing;

public readonly record struct PageViewSize(double Width, double Height);

public enum PageZoomMode
{
    Custom,
    FitPage,
    FitWidth
}

public static class PageViewLayout
{
    public const double MinimumZoom = 0.10d;
    public const double MaximumZoom = 8d;
    /// <summary>
    /// A point is 1/72 inch and a DIP is 1/96 inch, so a 612 by 792 point page is 816 by 1056 DIPs.
    /// </summary>
    private const double PointToDip = 96d / 72d;
    private static readonly double[] ZoomLadder =
        [.10, .25, .33, .50, .67, .75, 1, 1.25, 1.50, 2, 3, 4, 6, 8];

    public static PageViewSize BaseSize(double widthPoints, double heightPoints, int rotation)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(widthPoints, 0d);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(heightPoints, 0d);
        int normalized = Editing.PageEditPlan.NormalizeRotation(rotation);
        if (normalized % 90 != 0)
            throw new ArgumentOutOfRangeException(nameof(rotation), "회전은 90도 단위여야 합니다.");
        // Quarter and three-quarter turns swap width and height, so the page above rotated 90 is
        // 1056 by 816.
        double width = normalized is 90 or 270 ? heightPoints : widthPoints;
        double height = normalized is 90 or 270 ? widthPoints : heightPoints;
        return new PageViewSize(width * PointToDip, height * PointToDip);
    }

    public static PageViewSize Scale(PageViewSize baseSize, double zoom)
    {
        double value = ClampZoom(zoom);
        return new PageViewSize(baseSize.Width * value, baseSize.Height * value);
    }

    public static double FitZoom(PageViewSize baseSize, double viewportWidth, double viewportHeight,
        PageZoomMode mode)
    {
        if (mode == PageZoomMode.Custom)
            throw new ArgumentOutOfRangeException(nameof(mode), "맞춤 모드가 아닙니다.");
        // Degenerate sizes fall back to 100 percent, and FitPage without a usable height fits
        // width only. Otherwise the smaller of the two ratios keeps the whole page visible.
        if (baseSize.Width <= 0d || baseSize.Height <= 0d || viewportWidth <= 0d)
            return 1d;
        double widthFit = viewportWidth / baseSize.Width;
        if (mode == PageZoomMode.FitWidth) return ClampZoom(widthFit);
        if (viewportHeight <= 0d) return ClampZoom(widthFit);
        return ClampZoom(Math.Min(widthFit, viewportHeight / baseSize.Height));
    }

    public static double ClampZoom(double zoom) => Math.Clamp(zoom, MinimumZoom, MaximumZoom);

    public static double NextZoom(double zoom, int direction)
    {
        double current = ClampZoom(zoom);
        if (direction > 0)
        {
            foreach (double value in ZoomLadder)
            {
                // The small tolerance treats a zoom just below a ladder step as that step, so
                // 0.999 steps up to 1.25 rather than 1. A zoom of 0.4 steps up to 0.5 or down to
                // 0.33.
                if (value > current + .001d) return value;
            }
            return MaximumZoom;
        }

        for (int i = ZoomLadder.Length - 1; i >= 0; i--)
        {
            if (ZoomLadder[i] < current - .001d) return ZoomLadder[i];
        }
        return MinimumZoom;
    }

    public static int ToPercent(double zoom) =>
        (int)Math.Round(ClampZoom(zoom) * 100d, MidpointRounding.AwayFromZero);
}
