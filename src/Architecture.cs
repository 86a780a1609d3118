/*
 * Two named Windows builds; the default value 0 matches neither member.
 */
namespace LightWeightIntegration
{
    public enum Architecture
    {
        Windows64bit = 1,
        Windows32bit = 2
    }

}
