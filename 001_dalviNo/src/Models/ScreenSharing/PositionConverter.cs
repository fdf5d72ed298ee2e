using NLog;
using System;
using System.Drawing;
using dalviNo.Interfaces;

namespace dalviNo.Models.ScreenSharing;

/// <summary>
/// Since Mouse movements from touch detection are determined where the finger is and not where the pen tip,
/// a simulated mousedown/move/up are used instead. Window mode in Linux in 4K also needs this 
/// </summary>
internal class PositionConverter(bool deviceSupports4K, ICaptureSource captureSource) {
    private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

    private readonly ICaptureSource m_captureSource = captureSource;

    /// <summary>
    /// The remote frame is 1920x1080 unless 4K is enabled in the settings and the device supports
    /// it. In that case the configured maximum sizes are used.
    /// </summary>
    private readonly int m_maxWidth = (Properties.Settings.Default.ScreenShareUse4K && deviceSupports4K ? Properties.Settings.Default.ScreenShareMaxWidth : 1920); 
    private readonly int m_maxHeight = (Properties.Settings.Default.ScreenShareUse4K && deviceSupports4K ? Properties.Settings.Default.ScreenShareMaxHeight : 1080);

    private int m_screenWidth = 0; 
    private int m_screenHeight = 0;
    private double m_scaleRatio;
    private int m_offsetX;
    private int m_offsetY;

    public Point ConvertMelnotroToVirtualScreen(Point src) {
        const string locFunctionName = $"{nameof(PositionConverter)}.{nameof(ConvertMelnotroToVirtualScreen)}";
        string locFrom = $"{locFunctionName}({src.X}, {src.Y})";

        // Scale and offsets are recomputed only when the capture size changes. The first call
        // always computes them, because the cached size starts at 0x0.
        if (m_screenWidth != m_captureSource.Bounds.Width || m_screenHeight != m_captureSource.Bounds.Height) {
            m_screenWidth = m_captureSource.Bounds.Width;
            m_screenHeight = m_captureSource.Bounds.Height;

            if (m_captureSource is WindowSource) {
                //Since Melnotro is normally always 16:9, the Point-To-Screen conversion would not work if the SS Window 
                //is not in that ratio, thus we need to do some calculation

                //Host ratio e.g. 16/10 = 1.6
                double windowRatio = m_screenWidth / (double)m_screenHeight;
                //Client ratio fixed at 16/9 = 1.777
                double clientRatio = m_maxWidth / (double)m_maxHeight; 

                //if window is more widescreen than Melnotro, the ratio is determine by the width only
                if (windowRatio > clientRatio) {
                    // Wider window example: 2560x1080 (2.370) against 1920x1080 (1.778). Scale =
                    // 2560/1920 = 1.3333. offsetY = (0.421875-0.5625)/0.5625/2*1080+0.5 = -134.5,
                    // truncated to -134.
                    double inverseWindowRatio = 1 / windowRatio;
                    double inverseClientRatio = 1 / clientRatio;
                    m_scaleRatio = m_screenWidth / (double)m_maxWidth;
                    m_offsetX = 0;
                    m_offsetY = (int)(((inverseWindowRatio - inverseClientRatio) / inverseClientRatio / 2.0d * m_maxHeight) + 0.5d);
                }
                else {
                    //if Melnotro (or window proportions) is wider than the Window (which needs only the height)
                    m_scaleRatio = m_screenHeight / (double)m_maxHeight;
                    // Narrower window example: 1920x1200 (1.6) against 1.778. Scale = 1200/1080 =
                    // 1.1111. offsetX = (1.6-1.778)/1.778/2*1920+0.5 = -95.5, truncated to -95.
                    m_offsetX = (int)(((windowRatio - clientRatio) / clientRatio / 2.0d * m_maxWidth) + 0.5d);
                    m_offsetY = 0;
                }

                m_logger.Info($"{locFrom} (window): {windowRatio} != {clientRatio} => Use scaling ratio {$"{m_scaleRatio:F5}"} (Offsets: x={m_offsetX}, y={m_offsetY})");
            }
            else
            if (m_screenWidth != m_maxWidth || m_screenHeight != m_maxHeight) {
                // Screen example: 2560x1600 against 1920x1080 gives scale max(1.3333, 1.4815) =
                // 1.4815. offsetX = (1920-1728)/2+0.5 = 96, offsetY = 0. The local screen fits
                // centered inside the remote frame.
                m_scaleRatio = Math.Max(m_screenWidth / (double)m_maxWidth, m_screenHeight / (double)m_maxHeight);
                m_offsetX = (int)(((m_maxWidth - m_screenWidth / m_scaleRatio) / 2.0d) + 0.5d);
                m_offsetY = (int)(((m_maxHeight - m_screenHeight / m_scaleRatio) / 2.0d) + 0.5d);

                m_logger.Info($"{locFrom} (screen): {m_screenWidth}x{m_screenHeight} != {m_maxWidth}x{m_maxHeight} => Use scaling ratio {$"{m_scaleRatio:F5}"} (Offsets: x={m_offsetX}, y={m_offsetY})");
            }
            else {
                m_scaleRatio = 1.0d;
                m_offsetX = 0;
                m_offsetY = 0;

                m_logger.Info($"{locFrom} (screen): {m_screenWidth}x{m_screenHeight} = {m_maxWidth}x{m_maxHeight} => No scaling necessary");
            }
        }

        // Window offsets are zero or negative and are added. Screen offsets are subtracted. Both
        // results are then shifted by the capture origin to give absolute coordinates.
        if (m_captureSource is WindowSource) {
            return new Point(
                (int)((src.X + m_offsetX) * m_scaleRatio) + m_captureSource.Bounds.X,
                (int)((src.Y + m_offsetY) * m_scaleRatio) + m_captureSource.Bounds.Y);
        }
        else {
            return new Point(
                (int)((src.X - m_offsetX) * m_scaleRatio) + m_captureSource.Bounds.X,
                (int)((src.Y - m_offsetY) * m_scaleRatio) + m_captureSource.Bounds.Y);
        }
    }

    /// <summary>
    /// Right and bottom edges are exclusive, so x equal to X plus Width is outside.
    /// </summary>
    public bool IsPointWithinCaptureSource(int x, int y) {
        return x >= m_captureSource.Bounds.X && 
            x < m_captureSource.Bounds.X + m_captureSource.Bounds.Width && 
            y >= m_captureSource.Bounds.Y && 
            y < m_captureSource.Bounds.Y + m_captureSource.Bounds.Height;
    }



}
