// Stands in for the Perseus host's SDK (value types, event arguments and layer permissions), which is not to be had.
using System;

namespace Rendario.Applications.Perseus.Base
{
    [Flags]
    public enum LayerPermission
    {
        None = 0,
        Delete = 1,
        Cut = 2,
        Move = 4,
        Rotate = 8,
        Custom = 16
    }
}

namespace Rendario.Applications.Perseus.Base.Types
{
    public struct Length
    {
        public enum LengthUnit { Meters, Micrometers }

        private const double MicrometersPerMeter = 1e6;

        public Length(double value, LengthUnit unit)
        {
            Meters = unit == LengthUnit.Micrometers ? value / MicrometersPerMeter : value;
        }

        public double Meters { get; }

        public double Micrometers => Meters * MicrometersPerMeter;

        public static Length operator +(Length a, Length b) => new Length(a.Meters + b.Meters, LengthUnit.Meters);

        public static Length operator -(Length a, Length b) => new Length(a.Meters - b.Meters, LengthUnit.Meters);
    }

    public struct Angle
    {
        public enum AngleUnit { Degrees }

        public Angle(double value, AngleUnit unit)
        {
            Degrees = value;
        }

        public double Degrees { get; }

        public static Angle FromDegrees(double degrees) => new Angle(degrees, AngleUnit.Degrees);

        public static Angle operator +(Angle a, Angle b) => FromDegrees(a.Degrees + b.Degrees);

        public static Angle operator -(Angle a, Angle b) => FromDegrees(a.Degrees - b.Degrees);
    }

    /// <summary>A stage position; every component may be unknown.</summary>
    public class Position
    {
        public Position(Length? x, Length? y) : this(x, y, null, null) { }

        public Position(Length? x, Length? y, Length? z, Angle? r) : this(x, y, z, r, null, null) { }

        public Position(Length? x, Length? y, Length? z, Angle? r, Angle? at, Angle? bt)
        {
            X = x; Y = y; Z = z; R = r; AT = at; BT = bt;
        }

        public Length? X { get; }
        public Length? Y { get; }
        public Length? Z { get; }
        public Angle? R { get; }
        public Angle? AT { get; }
        public Angle? BT { get; }
    }

    /// <summary>The viewer's field of view: its centre.</summary>
    public struct FieldOfView
    {
        public Length X { get; set; }
        public Length Y { get; set; }
    }

    public class RotatedEventArgs : EventArgs
    {
        public RotatedEventArgs(Angle rDelta) { RDelta = rDelta; }

        public Angle RDelta { get; }
    }

    public class LayerDraggedEventArgs : EventArgs
    {
        public LayerDraggedEventArgs(Length xDelta, Length yDelta, Angle rDelta)
        {
            XDelta = xDelta; YDelta = yDelta; RDelta = rDelta;
        }

        public Length XDelta { get; }
        public Length YDelta { get; }
        public Angle RDelta { get; }
    }
}
