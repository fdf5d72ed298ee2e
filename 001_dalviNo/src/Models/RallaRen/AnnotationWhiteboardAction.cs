/*
 * Byte codes for whiteboard actions. DisconnectUser shares DisconnectMe's value 8, DisconnectAll
 * follows at 9, and 0x0a is left out before PauseAnnotation.
 */
namespace dalviNo.Models.RallaRen;


public enum AnnotationWhiteboardAction : byte
{
    Redo = 0x00,
    Undo,
    CleanMyContent,
    CleanAll,
    EnableAnnotation,
    Stop,
    Snapshot,
    ConnectWithDefaultNickname,
    DisconnectMe,
    DisconnectUser = DisconnectMe,
    DisconnectAll,
    PauseAnnotation = 0x0b,
}
