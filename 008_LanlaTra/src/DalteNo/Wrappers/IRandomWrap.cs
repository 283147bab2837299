/*
 * Random wrapper with the three Next overloads of System.Random.
 */
namespace DalteNo.Wrappers
{
    public interface IRandomWrap
    {
        int Next();
        int Next(int maxValue);
        int Next(int minValue, int maxValue);
    }
}
