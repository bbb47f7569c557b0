/*
 * Holds four read-only doubles, X, Y, Magnitude and Angle, set once in the constructor and each
 * marked Scriptable.
 */
using PrisaDex.MLInfrastructure;

namespace PrisaDex;

[Scriptable]
public class LockInResult
{
    public LockInResult(double x, double y, double magnitude, double angle)
    {
        X = x;
        Y = y;
        Magnitude = magnitude;
        Angle = angle;
    }

    [Scriptable]
    public double X { get; }
    [Scriptable]
    public double Y { get; }
    [Scriptable]
    public double Magnitude { get; }
    [Scriptable]
    public double Angle { get; }
}
