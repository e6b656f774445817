/*
 * Builds a new diagnostic underline renderer on each call, and every renderer shares the factory's
 * one normalizer.
 */
using StEditor.Infrastructure.Adapters;

namespace StEditor.Infrastructure.Details;

internal sealed class DiagnosticUnderlineBackgroundRendererFactory(DiagnosticRangeNormalizer normalizer) : IDiagnosticUnderlineBackgroundRendererFactory
{
    public BaseRenderer Create()
    {
        return new DiagnosticUnderlineBackgroundRenderer(normalizer);
    }
}
