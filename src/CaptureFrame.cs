/*
 * Holds captured item data in CaptureFrame, whose CloneScaled builds a field-by-field copy but
 * replaces the thumbnail with the result of TrayIconManager.FitBitmap and records that result in a
 * caller-supplied list. CachedImage pairs a bitmap with bookkeeping fields and releases it on
 * Dispose.
 */
using System;

internal sealed class CaptureFrame
{
    public ErrorKind Source;
    public string Key;

    public string Title;

    public System.Drawing.Bitmap Thumbnail;

    public System.Drawing.Rectangle Bounds;

    public bool IsActive;

    public bool IsEnabled;

    public bool IsFocused;

    public float Scale;

    public IntPtr Handle;

    public uint ProcessId;

    public uint ThreadId;

    public uint Version;

    public uint Style;

    public string ClassName;

    public System.Windows.Automation.AutomationElement Element;

    /// <summary>
    /// Reference fields such as Element are shared with the original, not duplicated.
    /// </summary>
    public CaptureFrame CloneScaled(int maxSize, System.Collections.Generic.List<System.Drawing.Bitmap> createdBitmaps)
    {
        CaptureFrame copy = new CaptureFrame();
        copy.Source = this.Source;
        copy.Key = this.Key;
        copy.Title = this.Title;
        copy.Bounds = this.Bounds;

        // Without a thumbnail the copy's Thumbnail stays null and createdBitmaps is untouched; a
        // null list is also accepted and simply skipped.
        if (this.Thumbnail != null)
        {
            System.Drawing.Bitmap scaled = TrayIconManager.FitBitmap(this.Thumbnail, maxSize);
            copy.Thumbnail = scaled;
            if (scaled != null && createdBitmaps != null)
                createdBitmaps.Add(scaled);
        }

        copy.IsActive = this.IsActive;
        copy.IsEnabled = this.IsEnabled;
        copy.IsFocused = this.IsFocused;
        copy.Scale = this.Scale;
        copy.Handle = this.Handle;
        copy.ProcessId = this.ProcessId;
        copy.ThreadId = this.ThreadId;
        copy.Version = this.Version;
        copy.Style = this.Style;
        copy.ClassName = this.ClassName;
        copy.Element = this.Element;

        return copy;
    }
}

internal sealed class CachedImage : IDisposable
{
    public ulong Timestamp;

    public int Generation;

    public long ByteSize;

    public System.Drawing.Bitmap Image;

    public string ClassName;

    public void Dispose()
    {
        // Exceptions from Image.Dispose are swallowed, and nulling Image afterwards makes a
        // repeated Dispose call do nothing.
        if (Image != null)
        {
            try
            {
                Image.Dispose();
            }
            catch
            {
            }
            Image = null;
        }
    }
}
