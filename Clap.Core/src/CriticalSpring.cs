using System;

namespace Clap.Core;

/// <summary>
/// A critically damped one-dimensional spring from a value to another, carried
/// from a velocity - the drawer's and the memories dim's only motion.
///
/// Critical damping is what a retargeted animation needs: mid-flight target
/// changes must not oscillate.
/// </summary>
public readonly record struct CriticalSpring(double From, double To, double Velocity, double Response, double Start)
{
    /// <summary>The value and the velocity at <paramref name="time"/>.</summary>
    public (double Offset, double Velocity) State(double time)
    {
        // Times before Start hold the spring at From with its initial velocity.
        double t = Math.Max(time - Start, 0), p = 2 * Math.PI / Response;
        // The solution of the critically damped spring is To + (c1 + c2 * t) * e^(-p * t), where
        // c2 makes the velocity at t = 0 equal Velocity.
        double c1 = From - To, c2 = Velocity + p * c1;
        double e = Math.Exp(-p * t);
        // The second element is the derivative of the first, so the velocity is exact and not
        // sampled.
        return (To + (c1 + c2 * t) * e, (c2 - p * (c1 + c2 * t)) * e);
    }

    /// <summary>The value at <paramref name="time"/>, snapping to the target once both the displacement is under <paramref name="tolerance"/> and the velocity under ten times it.</summary>
    public (double Value, bool Done) Value(double time, double tolerance = 0.001)
    {
        var (offset, velocity) = State(time);
        // Done becomes true only once both the displacement and the velocity are small.
        return Math.Abs(offset - To) < tolerance && Math.Abs(velocity) < tolerance * 10
            ? (To, true) : (offset, false);
    }
}
