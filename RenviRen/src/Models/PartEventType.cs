/*
 * Classifies a part as added, changed or unchanged, numbered zero to two.
 */
namespace RenviRen.Models;

public enum PartEventType
{
    Added = 0,
    Changed = 1,
    NoChange = 2,
}
