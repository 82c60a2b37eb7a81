/*
 * Kinds of notification; Critical is the only member.
 */
namespace Torritix.Obviria.Update
{
    public enum NotificationType
    {
        Critical
    }
}
