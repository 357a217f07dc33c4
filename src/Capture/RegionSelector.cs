using System.Drawing;
using System.Windows.Forms;

namespace Shotbox.Capture;

/// <summary>
/// Vollbild-Auswahl eines Bildschirmbereichs wie das Schnipp-Werkzeug
/// (Win+Umschalt+S): der Bildschirm steht eingefroren als dunkles Abbild im
/// Hintergrund, gezogen wird ein heller Ausschnitt.
/// </summary>
public sealed class RegionSelector : Form
{
    private readonly Bitmap _screenshot;
    private readonly Rectangle _virtualBounds;
    private Point _startPoint;
    private Point _currentPoint;
    private bool _dragging;
    private bool _dragStarted;

    private RegionSelector(Bitmap screenshot, Rectangle virtualBounds)
    {
        _screenshot = screenshot;
        _virtualBounds = virtualBounds;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = virtualBounds;
        TopMost = true;
        ShowInTaskbar = false;
        Cursor = Cursors.Cross;
        DoubleBuffered = true;
        KeyPreview = true;
        BackColor = Color.Black;
    }

    /// <summary>Auswahl (Koordinaten des Virtuellen Bildschirms) oder null bei Abbruch.</summary>
    public Rectangle? Selection { get; private set; }

    /// <summary>Friert den Bildschirm ein, lässt einen Bereich ziehen und liefert ihn samt
    /// dem Einfrierbild — das wird beim Aufnehmen benutzt, weil sich der Bildschirm hinter
    /// dem Auswahlfenster inzwischen weiterbewegt haben kann.</summary>
    public static (Rectangle? Region, Bitmap? Frozen) SelectRegion()
    {
        var virtualBounds = ScreenCapture.VirtualScreenBounds;
        // Captured before the window opens, so the frozen image does not contain the selector
        // itself.
        var frozen = ScreenCapture.CaptureRegion(virtualBounds);

        // The form is disposed here, but the bitmap is not; it is returned and the caller must
        // dispose it.
        using var selector = new RegionSelector(frozen, virtualBounds);
        selector.ShowDialog();
        // Frozen is returned even on cancel, so it must be disposed then too.
        return (selector.Selection, frozen);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // With the same source and target rectangle there is no scaling; these settings keep the
        // pixels sharp.
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

        // Der eingefrorene Bildschirm füllt den Virtuellen Bildschirm.
        g.DrawImage(_screenshot, 0, 0, _screenshot.Width, _screenshot.Height);

        // Abdunkeln — darüber liegt der helle Ausschnitt der laufenden Auswahl.
        using (var dim = new SolidBrush(Color.FromArgb(140, 0, 0, 0)))
        {
            g.FillRectangle(dim, ClientRectangle);
        }

        // Client coordinates match bitmap pixels, because the form covers exactly the virtual
        // screen captured.
        var selection = CurrentSelectionInClientCoordinates();
        if (selection.Width <= 0 || selection.Height <= 0)
        {
            DrawHint(g);
            return;
        }

        // Der ausgeschnittene Bereich im Originalzustand darüber.
        g.DrawImage(_screenshot, selection, selection, GraphicsUnit.Pixel);

        using var border = new Pen(Color.FromArgb(76, 194, 255), 1.5f);
        g.DrawRectangle(border, selection);
        DrawSizeLabel(g, selection);
    }

    private void DrawHint(Graphics graphics)
    {
        // Der Hinweis wird über dem Bildschirm gezeigt, auf dem der Mauszeiger steht.
        using var font = new Font("Segoe UI", 11f);
        var text = "Bereich aufziehen · Esc bricht ab";
        var size = graphics.MeasureString(text, font);
        // Screen bounds are in virtual screen coordinates; subtracting _virtualBounds turns them
        // into client coordinates, e.g. left -1920 becomes 0.
        var screen = Screen.FromPoint(Cursor.Position).Bounds;
        var location = new PointF(
            screen.Left - _virtualBounds.Left + (screen.Width - size.Width) / 2f,
            screen.Top - _virtualBounds.Top + 60);
        using var background = new SolidBrush(Color.FromArgb(200, 15, 20, 28));
        graphics.FillRectangle(background, location.X - 12, location.Y - 8, size.Width + 24, size.Height + 16);
        graphics.DrawString(text, font, Brushes.White, location);
    }

    private void DrawSizeLabel(Graphics graphics, Rectangle selection)
    {
        var text = $"{selection.Width} × {selection.Height}";
        using var font = new Font("Segoe UI", 9f);
        var size = graphics.MeasureString(text, font);

        var x = selection.Left;
        var y = selection.Top - size.Height - 6;
        // Near the top edge the label moves below the selection so it stays visible.
        if (y < 0)
        {
            y = selection.Bottom + 6;
        }

        using var background = new SolidBrush(Color.FromArgb(220, 15, 20, 28));
        graphics.FillRectangle(background, x, y, size.Width + 10, size.Height + 4);
        graphics.DrawString(text, font, Brushes.White, x + 5, y + 2);
    }

    private Rectangle CurrentSelectionInClientCoordinates()
    {
        // Before the first left click there is nothing to draw, so the hint is shown.
        if (!_dragStarted) return Rectangle.Empty;
        return Rectangle.FromLTRB(
            Math.Min(_startPoint.X, _currentPoint.X),
            Math.Min(_startPoint.Y, _currentPoint.Y),
            Math.Max(_startPoint.X, _currentPoint.X),
            Math.Max(_startPoint.Y, _currentPoint.Y));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // A right click cancels; Selection stays null.
        if (e.Button == MouseButtons.Right)
        {
            Close();
            return;
        }
        if (e.Button != MouseButtons.Left) return;

        _dragging = true;
        _dragStarted = true;
        _startPoint = e.Location;
        _currentPoint = e.Location;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_dragging) return;
        _currentPoint = e.Location;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (!_dragging || e.Button != MouseButtons.Left) return;
        _dragging = false;
        _currentPoint = e.Location;

        var local = CurrentSelectionInClientCoordinates();
        // Smaller than 3 × 3 pixels counts as a click, not a drag, and cancels the selection.
        if (local.Width < 3 || local.Height < 3)
        {
            // Kaum bewegte Maus: kein Bereich gewählt, die Auswahl wird beendet.
            Close();
            return;
        }

        // Die lokale Auswahl in Koordinaten des Virtuellen Bildschirms umrechnen,
        // der auch links oder oben negativ beginnen kann.
        // Example: with the virtual screen starting at -1920, 0, a local left of 100 becomes
        // -1820.
        local.Offset(_virtualBounds.Location);
        Selection = local;
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            Selection = null;
            Close();
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Brings the form to the foreground so Esc reaches it even when opened by a global hotkey.
        Activate();
    }
}
