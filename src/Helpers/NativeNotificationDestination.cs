/*
 * Defines two values: Direct, which is zero and the default, and System.
 */
namespace QualeRen.Windows.Helpers;

public enum NativeNotificationDestination
{
    Direct,
    System
}
