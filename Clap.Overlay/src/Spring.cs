namespace Clap.Overlay;

// A spring curve; underdamped and from rest it is
// f(t) = 1 - e^(-beta*t) * (cos(omega1*t) + (beta/omega1) * sin(omega1*t)).
// Starts at 0 and settles at 1; an underdamped spring overshoots past 1 first.
public sealed class Spring(double stiffness, double damping, double mass = 1)
{
    public double Stiffness { get; } = stiffness;
    public double Damping { get; } = damping;
    public double Mass { get; } = mass;

    public double Value(double t, double initialVelocity = 0)
    {
        // Before the start the curve is 0, whatever the initial velocity.
        if (t <= 0) return 0;
        var omega0 = Math.Sqrt(Stiffness / Mass);
        // Damping ratio: stiffness 100, damping 10 and mass 1 give omega0 = 10 and zeta = 0.5,
        // which is underdamped.
        var zeta = Damping / (2 * Math.Sqrt(Stiffness * Mass));

        double envelopeAndOscillation;
        if (zeta < 1)
        {
            var omega1 = omega0 * Math.Sqrt(1 - zeta * zeta);
            // c2 solves the initial-velocity condition.
            var x0 = 1.0;
            // initialVelocity is the slope of the returned value, so the decaying term starts with
            // the opposite slope.
            var c2 = (zeta * omega0 * x0 - initialVelocity) / omega1;
            envelopeAndOscillation = Math.Exp(-zeta * omega0 * t) * (x0 * Math.Cos(omega1 * t) + c2 * Math.Sin(omega1 * t));
        }
        else if (zeta == 1)
        {
            // Critically damped: (1 + (omega0 - v0) t) e^(-omega0 t), meeting the same start
            // conditions as the other branches.
            envelopeAndOscillation = Math.Exp(-omega0 * t) * (1 + (omega0 - initialVelocity) * t);
        }
        else
        {
            var root = Math.Sqrt(zeta * zeta - 1);
            var r1 = -omega0 * (zeta - root);
            var r2 = -omega0 * (zeta + root);
            // Solve c1 + c2 = 1 (x0 = 1) and c1*r1 + c2*r2 = -v0.
            var c2 = (initialVelocity + r1) / (r1 - r2);
            var c1 = 1 - c2;
            envelopeAndOscillation = c1 * Math.Exp(r1 * t) + c2 * Math.Exp(r2 * t);
        }
        return 1 - envelopeAndOscillation;
    }

    // Where the spring is close enough to 1: e^(-envelope exponent) < epsilon.
    public double SettlingDuration(double epsilon = 0.001)
    {
        var omega0 = Math.Sqrt(Stiffness / Mass);
        var zeta = Damping / (2 * Math.Sqrt(Stiffness * Mass));
        var envelope = zeta < 1 ? zeta * omega0 : omega0 * (zeta - Math.Sqrt(zeta * zeta - 1));
        // The floor is 0.05 s, and 1e-6 keeps zero damping from dividing by zero. For the spring
        // above, envelope 5 gives ln(1000) / 5 ≈ 1.38 s.
        return Math.Max(0.05, Math.Log(1 / epsilon) / Math.Max(1e-6, envelope));
    }
}
