/*
 * Declares a record type with one shared NotTainted instance.
 */
namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss;

public record TaintedColumnResult
{
    public static NotTaintedColumnResult NotTainted { get; } = new();
}

public record NotTaintedColumnResult : TaintedColumnResult;
