namespace LanlaTra
{
    public interface IInstrumentationState
    {
        bool SetAppDomainToReady();

        bool SetAppDomainToDisabled();
    }
}
