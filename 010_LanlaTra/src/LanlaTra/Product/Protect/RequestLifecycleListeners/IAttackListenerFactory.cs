namespace LanlaTra.Product.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// Creates the attack listener the settings ask for.
    /// </summary>
    public interface IAttackListenerFactory
    {
        IAttackListener Create();
    }
}
