/*
 * Captures the chosen display, or the union of all displays, into a 24-bit bitmap and scales it to
 * fit a maximum size without enlarging it. Each scaled frame is compared byte for byte with the
 * last frame that was sent, so an unchanged frame yields null unless the caller forces it;
 * otherwise the frame is JPEG-encoded. Display selection, resolution changes, display listing and
 * capture all lock the same object, so buffers are never rebuilt while a frame is being copied.
 * After a resolution change is applied or restored, the current selection is reapplied so the
 * buffers match the new display size.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Automation;
using Microsoft.Win32;
using ShapePath = System.Windows.Shapes.Path;
using Brush = System.Windows.Media.Brush;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Encoder = System.Drawing.Imaging.Encoder;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Screen = System.Windows.Forms.Screen;

namespace IxnoLix.Soforthilfe
{
    public partial class MainWindow : Window
    {
        private sealed record DeviceHeartbeatResponse(
            bool Online,
            string DeviceId,
            bool UnattendedEnabled,
            string PendingRequestId);

        private sealed record PasswordResetResponse(string AccessPassword);

        /// <summary>
        /// Owns the capture and scaling bitmaps for the current selection; every public member
        /// takes _sync, so one instance can be shared across threads.
        /// </summary>
        private sealed class ScreenFrameEncoder : IDisposable
        {
            /// <summary>
            /// When no screen reports Primary, FindIndex returns -1 and Math.Max turns it into 0,
            /// so the first screen is used.
            /// </summary>
            public ScreenFrameEncoder(int maxWidth, int maxHeight, int quality)
            {
                _maxWidth = maxWidth;
                _maxHeight = maxHeight;
                _parameters = new EncoderParameters(1);
                _parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                var screens = Screen.AllScreens;
                var primaryIndex = Math.Max(0, Array.FindIndex(screens, screen => screen.Primary));
                Recreate($"monitor:{primaryIndex}", DisplayBounds(screens[primaryIndex]));
            }

            /// <summary>
            /// Callers hold _sync, or are the constructor; the old GDI+ objects are disposed before
            /// the new ones replace them. The scale is capped at 1.0, so frames are only shrunk:
            /// 3840x2160 with a 1920x1080 limit gives 0.5 and 1920x1080, while 1280x720 stays
            /// 1280x720.
            /// </summary>
            private void Recreate(string selection, Rectangle bounds)
            {
                _scaledGraphics?.Dispose();
                _screenGraphics?.Dispose();
                _scaled?.Dispose();
                _screen?.Dispose();

                _selected = selection;
                _bounds = bounds;
                var scale = Math.Min(
                    1.0,
                    Math.Min((double)_maxWidth / _bounds.Width, (double)_maxHeight / _bounds.Height));
                var outputWidth = Math.Max(1, (int)Math.Round(_bounds.Width * scale));
                var outputHeight = Math.Max(1, (int)Math.Round(_bounds.Height * scale));

                _screen = new Bitmap(_bounds.Width, _bounds.Height, PixelFormat.Format24bppRgb);
                _scaled = new Bitmap(outputWidth, outputHeight, PixelFormat.Format24bppRgb);
                _screenGraphics = Graphics.FromImage(_screen);
                _scaledGraphics = Graphics.FromImage(_scaled);
                // SourceCopy overwrites the destination pixels instead of blending onto the
                // previous frame.
                _scaledGraphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                _scaledGraphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                _scaledGraphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                _scaledGraphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                _scaledGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                // Emptying the buffers means the first capture after a rebuild is always sent
                // instead of being compared with a frame of another size.
                _currentPixels = Array.Empty<byte>();
                _previousPixels = Array.Empty<byte>();
                _hasPreviousPixels = false;
            }

            private readonly int _maxWidth;
            private readonly int _maxHeight;
            /// <summary>
            /// Monitor locks are reentrant, so ChangeResolution and RestoreResolution can call
            /// SelectDisplay while already holding this lock.
            /// </summary>
            private readonly object _sync = new();
            private Rectangle _bounds;
            private Bitmap? _screen;
            private Bitmap? _scaled;
            private Graphics? _screenGraphics;
            private Graphics? _scaledGraphics;
            /// <summary>
            /// Holds "all" or a canonical "monitor:N" and is reapplied whenever a resolution change
            /// alters the display bounds.
            /// </summary>
            private string _selected = string.Empty;
            private readonly EncoderParameters _parameters;
            private byte[] _currentPixels = Array.Empty<byte>();
            private byte[] _previousPixels = Array.Empty<byte>();
            private bool _hasPreviousPixels;
            /// <summary>
            /// First throws if no JPEG encoder is registered, so the type cannot initialise on such
            /// a system.
            /// </summary>
            private static readonly ImageCodecInfo JpegEncoder = ImageCodecInfo
                .GetImageEncoders()
                .First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);

            public int ScreenWidth { get { lock (_sync) return _bounds.Width; } }
            public int ScreenHeight { get { lock (_sync) return _bounds.Height; } }
            public Rectangle Bounds { get { lock (_sync) return _bounds; } }

            /// <summary>
            /// "all" unions the bounds of every screen: 1920x1080 at (0,0) plus 1280x1024 at
            /// (1920,0) gives (0,0,3200,1080). "monitor:01" is stored as "monitor:1". A selection
            /// that is unknown or out of range leaves the current state untouched.
            /// </summary>
            public void SelectDisplay(string selection)
            {
                lock (_sync)
                {
                    var screens = Screen.AllScreens;
                    if (selection == "all")
                    {
                        var bounds = screens.Select(DisplayBounds).Aggregate(Rectangle.Union);
                        Recreate(selection, bounds);
                    }
                    else if (selection.StartsWith("monitor:", StringComparison.Ordinal)
                        && int.TryParse(selection.AsSpan("monitor:".Length), out var monitor)
                        && monitor >= 0
                        && monitor < screens.Length)
                    {
                        Recreate($"monitor:{monitor}", DisplayBounds(screens[monitor]));
                    }
                }
            }

            /// <summary>
            /// An out-of-range monitor returns "failed" without touching the resolution helper. The
            /// selection is only rebuilt when the result is "applied" or "restored"; any other
            /// result is passed back unchanged.
            /// </summary>
            public string ChangeResolution(SessionDisplayResolution resolution, DisplayResolutionCommand command)
            {
                lock (_sync)
                {
                    var screens = Screen.AllScreens;
                    if (command.Monitor < 0 || command.Monitor >= screens.Length)
                    {
                        return "failed";
                    }

                    var deviceName = screens[command.Monitor].DeviceName;
                    var result = command.Reset
                        ? resolution.Reset(deviceName)
                        : resolution.Set(deviceName, command.Width, command.Height);
                    if (result is "applied" or "restored")
                    {
                        SelectDisplay(_selected);
                    }

                    return result;
                }
            }

            /// <summary>
            /// Returns false without rebuilding when RestoreAll reports failure.
            /// </summary>
            public bool RestoreResolution(SessionDisplayResolution resolution)
            {
                lock (_sync)
                {
                    if (!resolution.RestoreAll())
                    {
                        return false;
                    }

                    SelectDisplay(_selected);
                    return true;
                }
            }

            /// <summary>
            /// Prefers the bounds reported by SessionDisplayResolution and falls back to
            /// Screen.Bounds when it returns null.
            /// </summary>
            internal static Rectangle DisplayBounds(Screen screen) =>
                SessionDisplayResolution.GetBounds(screen.DeviceName) ?? screen.Bounds;

            /// <summary>
            /// Index is zero-based and matches the N in "monitor:N", while the display name counts
            /// from one.
            /// </summary>
            public DisplayInfo GetDisplayInfo()
            {
                lock (_sync)
                {
                    var displays = Screen.AllScreens
                        .Select((screen, index) =>
                        {
                            var bounds = DisplayBounds(screen);
                            return new DisplayDescriptor(
                                index,
                                $"Bildschirm {index + 1}",
                                bounds.Width,
                                bounds.Height,
                                screen.Primary);
                        })
                        .ToArray();
                    return new DisplayInfo(_selected, displays);
                }
            }

            /// <summary>
            /// Copies the selected area into _screen, scales it into _scaled and then reads the raw
            /// pixels. The method returns null only when a previous frame exists, the pixels are
            /// identical and force is false; otherwise the pixels become the new reference and the
            /// frame is returned as JPEG bytes.
            /// </summary>
            public byte[]? Capture(bool force)
            {
                lock (_sync)
                {
                    _screenGraphics!.CopyFromScreen(_bounds.Location, Point.Empty, _bounds.Size, CopyPixelOperation.SourceCopy);
                    _scaledGraphics!.DrawImage(
                        _screen!,
                        new Rectangle(0, 0, _scaled!.Width, _scaled.Height),
                        0,
                        0,
                        _screen!.Width,
                        _screen.Height,
                        GraphicsUnit.Pixel);
                    var rectangle = new Rectangle(0, 0, _scaled.Width, _scaled.Height);
                    var data = _scaled.LockBits(rectangle, ImageLockMode.ReadOnly, _scaled.PixelFormat);
                    try
                    {
                        // Stride can be negative for bottom-up bitmaps, so its absolute value
                        // times the row count gives the buffer size, including row padding.
                        var byteCount = Math.Abs(data.Stride) * data.Height;
                        // A size change reallocates both buffers and drops the reference frame, so
                        // the next frame cannot be skipped.
                        if (_currentPixels.Length != byteCount)
                        {
                            _currentPixels = new byte[byteCount];
                            _previousPixels = new byte[byteCount];
                            _hasPreviousPixels = false;
                        }

                        Marshal.Copy(data.Scan0, _currentPixels, 0, byteCount);
                        if (_hasPreviousPixels
                            && _currentPixels.AsSpan().SequenceEqual(_previousPixels)
                            && !force)
                        {
                            return null;
                        }

                        // Only frames that are sent update the reference, so a skipped frame is
                        // always compared with the last one that went out.
                        Buffer.BlockCopy(_currentPixels, 0, _previousPixels, 0, byteCount);
                        _hasPreviousPixels = true;
                    }
                    finally
                    {
                        // Unlocking in finally also covers the early null return; the bitmap is
                        // saved only after it is unlocked.
                        _scaled.UnlockBits(data);
                    }

                    // The stream starts with 256 KiB and grows if the encoded frame is larger.
                    using var stream = new MemoryStream(256 * 1024);
                    _scaled.Save(stream, JpegEncoder, _parameters);
                    return stream.ToArray();
                }
            }

            /// <summary>
            /// Takes the lock so that disposal cannot overlap a capture or rebuild running on
            /// another thread.
            /// </summary>
            public void Dispose()
            {
                lock (_sync)
                {
                    _parameters.Dispose();
                    _scaledGraphics!.Dispose();
                    _screenGraphics!.Dispose();
                    _scaled!.Dispose();
                    _screen!.Dispose();
                }
            }
        }

        private sealed record DisplayDescriptor(
            int Index,
            string Name,
            int Width,
            int Height,
            bool Primary);

        /// <summary>
        /// Selected repeats the encoder's current selection string next to the list of displays.
        /// </summary>
        private sealed record DisplayInfo(
            string Selected,
            IReadOnlyList<DisplayDescriptor> Displays);

        /// <summary>
        /// ChangeResolution ignores Width and Height when Reset is true and only uses Monitor to
        /// find the device name.
        /// </summary>
        private sealed record DisplayResolutionCommand(
            string RequestId,
            int Monitor,
            bool Reset,
            int Width,
            int Height);

        private sealed partial record ChatEntry(
            string Sender,
            string Text,
            string Time,
            Brush Background,
            System.Windows.HorizontalAlignment Alignment);
    }
}
