/*
 * Tutorial lessons, and the actions that input can be bound to.
 */
namespace SkyCarpet;

enum Lesson
{
    Fly,
    Climb,
    Hover,
    Gust,
}

enum BindAction
{
    Faster,
    Slower,
    TurnLeft,
    TurnRight,
    Rise,
    Descend,
    Gust,
}
