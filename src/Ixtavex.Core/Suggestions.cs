/*
 * Adds "did you mean" hints to compiler diagnostics about unknown names and ranks similar names by
 * edit distance. Explain finds the unknown name's syntax node. It takes candidates either from
 * whatever stands before the dot or from everything in scope at the error, then lets Nearest keep
 * the close ones. Nearest works case-insensitively with a single-row Levenshtein distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Ixtavex.Core;

/// <summary>"Did you mean" for names a script or a call got wrong.</summary>
public static class Suggestions
{
    /// <summary>The diagnostic, with the names nearest the one it could not find.</summary>
    public static string Explain(Compilation compilation, Diagnostic diagnostic)
    {
        var text = diagnostic.ToString();
        // Only these five unknown-name, member, type and namespace diagnostics, and only ones
        // located in a syntax tree, get hints; everything else is returned unchanged.
        if (diagnostic.Id is not ("CS0103" or "CS0117" or "CS1061" or "CS0246" or "CS0234") || diagnostic.Location.SourceTree is not { } tree)
            return text;
        // getInnermostNodeForTie picks the identifier itself when it and its parent cover the same
        // span.
        var node = tree.GetRoot().FindNode(diagnostic.Location.SourceSpan, getInnermostNodeForTie: true);
        if (node is not SimpleNameSyntax name) return text;
        var model = compilation.GetSemanticModel(tree);
        // After a dot (a.Name or A.B), candidates come from what stands left of the dot; otherwise
        // they come from all symbols in scope at the error.
        var owner = node.Parent switch
        {
            MemberAccessExpressionSyntax access when access.Name == node => access.Expression,
            QualifiedNameSyntax qualified when qualified.Right == node => qualified.Left,
            _ => null,
        };
        // The symbol is tried first, so a type name on the left yields that type's own members.
        // Otherwise the expression's type is used, taking its members, its interfaces' members and
        // its base chain's members. A namespace yields its members, and anything else yields none.
        IEnumerable<ISymbol> pool = owner is null ? model.LookupSymbols(diagnostic.Location.SourceSpan.Start)
            : (model.GetSymbolInfo(owner).Symbol as INamespaceOrTypeSymbol ?? model.GetTypeInfo(owner).Type) switch
            {
                ITypeSymbol type => type.AllInterfaces.Prepend(type).Concat(Bases(type)).SelectMany(t => t.GetMembers()),
                INamespaceSymbol space => space.GetMembers(),
                _ => [],
            };
        // CanBeReferencedByName drops constructors, operators and accessors, whose names cannot be
        // written in code.
        var near = Nearest(name.Identifier.ValueText, pool.Where(s => s.CanBeReferencedByName).Select(s => s.Name));
        return near.Count == 0 ? text : $"{text} Did you mean: {string.Join(", ", near)}?";
    }

    private static IEnumerable<ITypeSymbol> Bases(ITypeSymbol type)
    {
        for (var t = type.BaseType; t != null; t = t.BaseType) yield return t;
    }

    /// <summary>Up to five names within a third of the word's length in edits, nearest first; possibly none.</summary>
    public static List<string> Nearest(string word, IEnumerable<string> candidates) =>
        candidates.Distinct()
            .Select(c => (Name: c, Cost: Distance(word.ToLowerInvariant(), c.ToLowerInvariant())))
            .Where(c => c.Cost <= Math.Max(1, word.Length / 3))
            .OrderBy(c => c.Cost).ThenBy(c => c.Name, StringComparer.Ordinal)
            .Take(5).Select(c => c.Name).ToList();

    /// <summary>
    /// Keeps one row: row[j] is the distance between the first i letters of a and the first j
    /// letters of b, and diagonal holds the previous row's row[j-1]. Example: "cat" against "cut"
    /// ends at 1.
    /// </summary>
    private static int Distance(string a, string b)
    {
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var diagonal = row[0];
            row[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var above = row[j];
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                diagonal = above;
            }
        }
        return row[b.Length];
    }
}
