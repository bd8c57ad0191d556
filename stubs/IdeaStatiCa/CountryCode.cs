// Stand-in for IDEA StatiCa's OpenModel country codes: plain behaviour so the helper's code runs here.
namespace IdeaRS.OpenModel;

/// <summary>The design code a project is checked to; None, the default, names no code.</summary>
public enum CountryCode
{
    None,
    ECEN,
    American,
    Canada,
    Australia,
    India,
    Chinese,
    HKG,
}
