namespace TortaRia.Authentication.RequestModels;

/// <summary>
/// Profile part of the signup body; only the notification settings are sent.
/// </summary>
public class GarrinexProfile
{
    public List<GarrinexNotificationSettings>? NotificationSettings { get; set; }
}
