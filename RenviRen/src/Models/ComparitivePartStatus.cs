
/*
 * Pairs a part identifier with the kind of event seen for that part.
 */
namespace RenviRen.Models;

public class ComparitivePartStatus
{
    public string PartIdentifier { get; set; }
    public PartEventType EventType {get; set;}
}
