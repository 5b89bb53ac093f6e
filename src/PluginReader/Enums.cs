/*
 * Plain enums for length units, object lifecycle states and the kind of unit a value uses, each
 * numbered from zero.
 */
namespace PluginReader
{
    public enum LinearUnit
    {
        millimeter = 0,
        centimeter = 1,
        meter = 2,
        kilometer = 3,
    }

    public enum State
    {
        Abandoned = 0,
        Destroyed = 1,
        Existing = 2,
        Proposed = 3,
    }

    public enum UnitType
    {
        linearUnit = 0,
        diameterUnit = 1,
    }
}
