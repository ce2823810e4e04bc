namespace TortaRia.Authentication.RequestModels;

/// <summary>
/// One e-mail notification group, switched on or off.
/// </summary>
public class GarrinexNotificationSettings
{
    public string? GroupName { get; set; }

    public bool Enabled { get; set; }
}
