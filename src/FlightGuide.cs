using SkyCarpet.Game;

namespace SkyCarpet;

/// Teaches the controls the way the code is built: each lesson waits for the act it names, then says it is done. A pilot who knew the mechanics already meets no text at all.
/// The flight lessons wait for their own gesture; the two book ones wait for the thing to happen, because only then has the pilot met it.
internal sealed class FlightGuide
{
    /// <summary>
    /// Times are in seconds. Used is how far an input must be pushed before it counts as a gesture.
    /// Fade sits inside DoneHold, so a completion line holds fully for 0.6 s and then fades out
    /// over the last 0.3 s.
    /// </summary>
    private const float StartDelay = 1.2f, Learn = 0.5f, DoneHold = 0.9f, Fade = 0.3f, Used = 0.3f;
    /// <summary>
    /// The hover lesson appears within four radii of a pickup, but never inside less than 100. A
    /// radius of 10 gives 100, and a radius of 40 gives 160.
    /// </summary>
    private const float HoverLessonReach = 4, HoverLessonMin = 100;
    private static readonly Lesson[] Priority = [Lesson.Gust, Lesson.Hover, Lesson.Fly, Lesson.Climb];

    private float age, faster, turned, rise, descend;
    private bool picked, robbers, gusted;
    private Lesson? showing; private float showAge; private Lesson? done; private float doneAge;
    private InputState input;
    private float speed;

    /// Done when every lesson is learned and none is still showing its completion, so a pilot who knows every lesson already never sees the help.
    public bool Finished => done is null && Priority.All(Learned);

    public void Picked() => picked = true;
    public void RobbersCame() => robbers = true;
    public void Gusted() => gusted = true;

    /// Tally what the pilot has just done, then pick the one lesson waiting whose time has come.
    public void Update(float dt, InputState now, MissionSession s)
    {
        // Gestures are tallied before the early returns below, so practice during a completion
        // line still counts towards later lessons.
        age += dt; input = now; speed = s.Flight.Player.Speed;
        if (now.Throttle > Used) faster += dt;
        if (MathF.Abs(now.Turn) > Used) turned += dt;
        if (now.Climb > Used) rise += dt;
        if (now.Climb < -Used) descend += dt;

        // While a completion line is up, no new lesson is picked, so two lessons never overlap on
        // screen.
        if (done is not null)
        {
            if ((doneAge += dt) >= DoneHold) done = null;
            return;
        }

        if (showing is { } shown)
        {
            // A lesson learned while it is showing turns into its completion line instead of
            // vanishing.
            if (Learned(shown)) { done = shown; doneAge = 0; showing = null; return; }
            showAge += dt;
        }

        // Priority decides ties, so the gust lesson takes over from any flight lesson once it is
        // wanted. The cast makes "nothing waiting" null rather than the first enum value.
        var next = Priority.Cast<Lesson?>().FirstOrDefault(x => Wanted(x!.Value, s) && !Learned(x.Value));
        // showAge restarts only when the lesson changes, so the fade-in plays once per lesson.
        if (next != showing) { showing = next; showAge = 0; }
    }

    private bool Learned(Lesson l) => l switch
    {
        Lesson.Fly => faster >= Learn && turned >= Learn,
        Lesson.Climb => rise >= Learn && descend >= Learn,
        Lesson.Hover => picked,
        _ => gusted,
    };

    /// Wind waits until robbers have come, because until then there is nothing to blow away.
    private bool Wanted(Lesson l, MissionSession s) => l switch
    {
        Lesson.Fly or Lesson.Climb => age > StartDelay,
        Lesson.Hover => !s.Carrying && s.Current is { Kind: ObjectiveKind.Pickup } current && s.DistanceToTarget < MathF.Max(current.Radius * HoverLessonReach, HoverLessonMin),
        _ => robbers,
    };

    /// What is on screen as a view, completing line included; the round owns placing, colour and fade, because it is the thing that flies and measures.
    public GuideView? View => done is Lesson d ? new GuideView(d, 1 - Math.Clamp((doneAge - (DoneHold - Fade)) / Fade, 0, 1), true, input, speed)
        : showing is Lesson l ? new GuideView(l, Math.Clamp(showAge / Fade, 0, 1), false, input, speed) : null;
}
