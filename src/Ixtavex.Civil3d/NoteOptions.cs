/*
 * Plain records holding options for placing a note, where only MaxChars has a non-null default,
 * the placed note's outcome, and a conflict kind.
 */
namespace Ixtavex.Civil3d;
public record NoteOptions(
double? TextHeight = null,
int MaxChars = 30,
double? Gap = null,
double? Dogleg = null,
double? MaxLeader = null,
string? Layer = null,
string? Style = null,
string? Prefer = null,
bool Mask = false);
public record NoteResult(
 string Handle, double TextX, double TextY, double LeaderLength,
 double TextHeight, int Lines, string Side, bool Clear,
 List<string> Conflicts);
public record AnnotationConflict(string A, string B, string Kind);
