/*
 * Defines six values, Blocked through External, numbered zero to five.
 */
namespace QualeRen.Windows.Helpers;

public enum TrackingAction
{
    Blocked,
    Tracking,
    Close,
    Export,
    Lesson,
    External
}
