namespace LanlaTra.Startup
{
    public interface IBackgroundJobStarter
    {
        void Start();
    }
}
