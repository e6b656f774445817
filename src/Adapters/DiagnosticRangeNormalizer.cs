/*
 * Turns diagnostics into editor ranges that never overlap, so each text position carries at most
 * one severity. Diagnostics are sorted by severity enum value and ranges that run backwards are
 * dropped. Each remaining range is then clipped by SubtractRanges against every range already
 * accepted, and whatever fragments survive join the accepted list. ComparePositions supplies the
 * (line, character) ordering that the other methods rely on.
 */
using System.Collections.Generic;
using FunctionalProgramming;
using StEditor.Application.BoundaryObjects;
using StEditor.Infrastructure.Adapters.ViewModels;
using System.Linq;

namespace StEditor.Infrastructure.Adapters
{
    internal sealed class DiagnosticRangeNormalizer
    {
        /// <summary>
        /// Fusiona los rangos que se solapan y retorna un orden tal que su aplicación
        /// a un <see cref="Avalonia.Media.TextMate.TextMateColoringTransformer"/> sea exclusivo:
        ///
        /// Un rango de menor importancia sólo es visible en las áreas en donde no "choca"
        /// con uno más importante.
        /// 
        /// Nota: Este ordenamiento entre enumeradores de diagnósticos depende de que las
        /// definiciones en el Enum de <see cref="Severity"/> sean correctas: no cambiar
        /// de orden los tipos de definiciones.
        /// </summary>
        public FList<DiagnosticRangeViewModel> NormalizeDiagnostics(
            IEnumerable<DiagnosticData> diagnostics)
        {
            // OrderBy is stable, so diagnostics of equal severity keep their input order, and the
            // earlier one wins where they overlap. The Where keeps zero-length ranges; such a
            // range vanishes only if it lies strictly inside an accepted range.
            return diagnostics
                .OrderBy(d => d.EditorDiagnosticSeverity)
                .Where(d => ComparePositions(d.StartLine, d.StartCharacter, d.EndLine, d.EndCharacter) <= 0)
                .Select(d => new DiagnosticRangeViewModel(
                    d.StartLine, d.StartCharacter, d.EndLine, d.EndCharacter,
                    Translator.From(d.EditorDiagnosticSeverity)))
                .Aggregate(
                    FList<DiagnosticRangeViewModel>.Empty,
                    (current, diagnostic) =>
                        SubtractRanges(diagnostic, current)
                            .Aggregate(current, (visibleDiagnostics, visibleRange) => visibleDiagnostics.AddFirst(visibleRange)));
        }

        /// <summary>
        /// Starts from the single source range; each occupied range replaces every current fragment
        /// with what SubtractRange leaves of it. One source can therefore end up in several pieces
        /// or in none, and with no occupied ranges it comes back unchanged.
        /// </summary>
        private static FList<DiagnosticRangeViewModel> SubtractRanges(
            DiagnosticRangeViewModel source,
            FList<DiagnosticRangeViewModel> occupiedRanges)
        {
            return occupiedRanges
                .Aggregate(
                    new[] { source }.AsEnumerable(),
                    (fragments, occupiedRange) =>
                        fragments.SelectMany(fragment => SubtractRange(fragment, occupiedRange)))
                .ToFList();
        }

        /// <summary>
        /// Returns source itself when the two ranges do not overlap, otherwise up to two pieces
        /// that keep source's severity: the part before other starts and the part after it ends.
        /// For example, source (1,0)-(1,10) minus other (1,4)-(1,6) gives (1,0)-(1,4) and
        /// (1,6)-(1,10), and if other covers source the result is empty.
        /// </summary>
        private static FList<DiagnosticRangeViewModel> SubtractRange(
            DiagnosticRangeViewModel source,
            DiagnosticRangeViewModel other)
        {
            var sourceEndsBeforeOverlap = ComparePositions(source.EndLine, source.EndCharacter, other.StartLine, other.StartCharacter) <= 0;
            var sourceStartsAfterOverlap = ComparePositions(other.EndLine, other.EndCharacter, source.StartLine, source.StartCharacter) <= 0;

            // Ranges that only touch, one ending exactly where the other starts, count as
            // disjoint, so end positions act as exclusive.
            if (sourceEndsBeforeOverlap || sourceStartsAfterOverlap)
                return FList.CreateRange(source);

            var visibleFragments = FList<DiagnosticRangeViewModel>.Empty;

            if (ComparePositions(source.StartLine, source.StartCharacter, other.StartLine, other.StartCharacter) < 0)
            {
                visibleFragments = visibleFragments.AddFirst(new DiagnosticRangeViewModel(
                    source.StartLine, source.StartCharacter,
                    other.StartLine, other.StartCharacter,
                    source.Severity));
            }

            if (ComparePositions(other.EndLine, other.EndCharacter, source.EndLine, source.EndCharacter) < 0)
            {
                visibleFragments = visibleFragments.AddFirst(new DiagnosticRangeViewModel(
                    other.EndLine, other.EndCharacter,
                    source.EndLine, source.EndCharacter,
                    source.Severity));
            }

            return visibleFragments;
        }

        /// <summary>
        /// Compares lines first and characters only on equal lines; the result has the sign of
        /// uint.CompareTo.
        /// </summary>
        private static int ComparePositions(uint leftLine, uint leftCharacter, uint rightLine, uint rightCharacter)
        {
            var lineComparison = leftLine.CompareTo(rightLine);
            return lineComparison != 0 ? lineComparison : leftCharacter.CompareTo(rightCharacter);
        }
    }
}
