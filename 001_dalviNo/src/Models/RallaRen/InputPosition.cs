/*
 * Immutable coordinates of one point in three frames (absolute, relative and whiteboard), each an
 * unsigned 16-bit pair set only at construction.
 */
namespace dalviNo.Models.RallaRen
{
    public class InputPosition
    {
        public ushort AbsoluteX { get; }
        public ushort AbsoluteY { get; }

        public ushort RelativeX { get; }
        public ushort RelativeY { get; }

        public ushort WhiteboardX { get; }
        public ushort WhiteboardY { get; }

        /// <summary>
        /// Arguments come as X, Y pairs in that frame order.
        /// </summary>
        public InputPosition(ushort absoluteX, ushort absoluteY, ushort relativeX, ushort relativeY, ushort whiteboardX, ushort whiteboardY)
        {
            this.AbsoluteX = absoluteX;
            this.AbsoluteY = absoluteY;
            this.RelativeX = relativeX;
            this.RelativeY = relativeY;
            this.WhiteboardX = whiteboardX;
            this.WhiteboardY = whiteboardY;
        }
    }
}
