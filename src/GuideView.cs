using SkyCarpet.Game;

namespace SkyCarpet;

/// What the guide shows this frame: the lesson, its fade, whether it is done, and the inputs and speed it watches.
internal sealed record GuideView(Lesson Lesson, float Alpha, bool Done, InputState Input, float Speed);
