namespace LanlaTra.Product.Assess.Dataflow
{
    public interface IStringInterningHeuristic
    {
        bool DoesStringMatchInternHeuristic(string s);
    }
}
