/*
 * Three results are listed; Shown comes first, so it is the default value.
 */
namespace Galnevia.Client.Updates;

internal enum WindowHandover
{
    Shown,
    Ended,
    StillStarting
}
