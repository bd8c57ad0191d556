/*
 * Declares positional records that carry read results as plain values, with value equality from
 * the record syntax.
 */
namespace Ixtavex.Civil3d
{
    // --- Output types ---

    public record AlignmentInfo(string Name, double Length, double StartStation, double EndStation);
    public record NetworkInfo(string Name, int Pipes, int Structures);
    public record ProfilePoint(double Station, double Elevation, double Slope);
    /// <summary>
    /// Time of concentration is nullable, so an absent value stays distinct from zero.
    /// </summary>
    public record CatchmentInfo(string Name, string Group, double AreaSqFt, double OutletX, double OutletY, double? TimeOfConcentrationMin);
    /// <summary>
    /// Diameter is in inches, while length and inverts are in feet.
    /// </summary>
    public record PipeInfo(string Name, string From, string To, double LengthFt, double DiameterIn, double StartInvertFt, double EndInvertFt, double Slope);
    public record StructureInfo(string Name, double X, double Y, double RimFt, double SumpFt);
}
