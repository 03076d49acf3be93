/*
 * Defines ten values, Blocked through Post, numbered zero to nine.
 */
namespace QualeRen.Windows.Helpers;

public enum DocumentAction
{
    Blocked,
    Document,
    Close,
    Published,
    Edit,
    SignIn,
    External,
    Lesson,
    Profile,
    Post
}
