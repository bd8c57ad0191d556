using Autodesk.Revit.DB;
using Ixtavex.Core;

namespace Ixtavex.Revit;

public static partial class TagView
{
    private readonly partial record struct Bar
    {
        public double Y0
        {
            get => dca;
            init => dca = value;
        }

        public double X1
        {
            get => dcb;
            init => dcb = value;
        }

        public double Y1
        {
            get => dcc;
            init => dcc = value;
        }

        public double R
        {
            get => dcd;
            init => dcd = value;
        }

        /// <summary>
        ///     True if the segment, widened by R, crosses the box.
        /// </summary>
        public bool Hits(Box b)
        {
            // Enter and leave bound the part of the segment, as a fraction from 0 to 1 along it,
            // that lies inside the widened box.
            var enter = 0d;
            var leave = 1d;
            var dx = X1 - X0;
            var dy = Y1 - Y0;
            // Each pair is one side of the box grown by R on every side, so the corners stay
            // square rather than rounded.
            var edges = new[]
            {
                (-dx, X0 - b.X0 + R),
                (dx, b.X1 + R - X0),
                (-dy, Y0 - b.Y0 + R),
                (dy, b.Y1 + R - Y0)
            };
            foreach (var (step, room) in edges)
            {
                // A zero step means the segment runs parallel to that side, so it misses only when
                // it lies wholly outside.
                if (step == 0
                        ? room < 0
                        : step < 0
                            ? (enter = Math.Max(enter, room / step)) > leave
                            : (leave = Math.Min(leave, room / step)) < enter)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
