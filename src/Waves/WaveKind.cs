/*
 * Lists the wave kinds; with no explicit values, Normal is 0 and Ragnarok is 4.
 */
namespace ValhallaGauntlet.Waves
{
    public enum WaveKind
    {
        Normal,

        Elite,

        Champion,

        Boss,

        Ragnarok
    }
}
