using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

/// <summary>The rider and the carpet: position, heading, speeds and where the head is turned.</summary>
public sealed class Player
{
    public Vector3 Position;
    public float Yaw;
    public float Speed = 14f;
    public float VerticalSpeed;
    public float TurnRate;
    public float Bank;
    public float Tilt;
    public float HeadYaw;
    public float HeadPitch = RestPitch;

    /// <summary>The gaze's pitch when the rider looks dead ahead: a little down, over the carpet.</summary>
    public const float RestPitch = -.2f;

    /// <summary>
    /// Yaw 0 faces -Z and a positive yaw turns toward -X; the result is horizontal and of unit
    /// length.
    /// </summary>
    public Vector3 Forward => new Vector3(-MathF.Sin(Yaw), 0f, -MathF.Cos(Yaw));

    public Vector3 Eye => Position + new Vector3(0f, FlightEngine.EyeHeight, 0f);

    public Vector3 Look
    {
        get
        {
            // The head's yaw is added to the carpet's, and negative pitch looks down. The vector
            // is unit length because sin² + cos² of each angle is 1.
            float yaw = Yaw + HeadYaw;
            return new Vector3(-MathF.Sin(yaw) * MathF.Cos(HeadPitch), MathF.Sin(HeadPitch),
                               -MathF.Cos(yaw) * MathF.Cos(HeadPitch));
        }
    }
}
