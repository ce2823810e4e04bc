/*
 * Holds two one-time setup flags. Id defaults to one fixed ObjectId, so every new instance starts
 * with the same key.
 */
using LiteDB;

namespace EvvoVex.Models;

public class FirstRunTasks
{
    public ObjectId Id { get; set; } = new ObjectId("507f1f77bcf86cd799439011");

    public bool IsAutoConfigurationComplete { get; set; }
    
    public bool IsFirstTimeSetupDialogShownComplete { get; set; }
}
