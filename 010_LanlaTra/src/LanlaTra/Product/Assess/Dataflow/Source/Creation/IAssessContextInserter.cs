using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation
{
    public interface IAssessContextInserter
    {
        void AddSource(object source, AssessEvent sourceEvent);
        bool ShouldCreateSourceEvent();
    }
}
