/*
 * Capture flags; ToString gives "Full" with body capture, "Def" for definition only, else "False".
 */
namespace LanlaTra.Model;

public readonly record struct ResponseCaptureDecision(bool ShouldAnalyzeRequest, bool ShouldCreateResponseDef, bool ShouldCaptureResponseBody)
{
    public override string ToString() => ShouldCreateResponseDef
        ? ShouldCaptureResponseBody ? "Full"
                                    : "Def"
        : "False";
}
