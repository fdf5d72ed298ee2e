/*
 * Byte codes for browser control actions, including PDF viewer paging and zoom. Navigate aliases
 * Url at 0x00, so either name sends the same code. The values run without gaps up to Home at 0x15.
 */
namespace dalviNo.Models.RallaRen;
public enum BrowserControlAction : byte
{
    Url = 0x00,
    Navigate = Url,
    Reload = 0x01,
    Stop = 0x02,
    ZoomIn = 0x03,
    ZoomOut = 0x04,
    CursorDown = 0x05,
    CursorUp = 0x06,
    CursorRight = 0x07,
    CursorLeft = 0x08,
    Back = 0x09,
    Forward = 0x0a,
    PdfViewerNextPage = 0x0b,
    PdfViewerPreviousPage = 0x0c,
    PdfViewerSetPage = 0x0d,
    PdfViewerFullHeightZoom = 0x0e,
    PdfViewerFullWidthZoom = 0x0f,
    PdfViewerFullPageZoom = 0x10,
    ScrollDown = 0x11,
    ScrollUp = 0x12,
    ScrollRight = 0x13,
    ScrollLeft = 0x14,
    Home = 0x15,
}
